#!/usr/bin/env bash
# 编译并在 Xvfb 下用 Mono 跑全部测试（xunit 控制台运行器；dotnet test 在 Linux 上跑不了 net48）。
# 测试用自己的临时 HOME / XDG_CONFIG_HOME，不碰本机的 token 和注册表；
# 跑完若有线程挡住进程退出，timeout 让这次运行失败而不是一直挂着。
set -e
cd "$(dirname "$0")/.."
dotnet build tests/ScaleTool.Tests -c Release
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
home="$(mktemp -d)"
HOME="$home" XDG_CONFIG_HOME="$home/.config" timeout 900 xvfb-run -a -s "-screen 0 1280x800x24" \
    mono "$runner" tests/ScaleTool.Tests/bin/Release/net48/ScaleTool.Tests.dll -noappdomain "$@"
