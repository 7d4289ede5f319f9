/*
 * Shows modal message boxes with fixed titles and icons; null text is shown as empty. Confirm
 * returns true only for OK, so closing the box counts as cancel.
 */
using System.Windows.Forms;

namespace ScaleTool.Utils
{
    /// <summary>
    /// 统一消息弹窗封装。
    /// WinForms 的 MessageBox.Show 是同步阻塞调用，业务代码不应直接调用，
    /// 统一通过此类转发，方便后续替换为其他 UI 方案。
    /// </summary>
    public static class MsgHelper
    {
        /// <summary> 显示错误提示框（红色叉图标）。</summary>
        public static void ShowError(string msg)
        {
            MessageBox.Show(msg ?? string.Empty, "错误",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary> 显示信息提示框。</summary>
        public static void ShowInfo(string msg)
        {
            MessageBox.Show(msg ?? string.Empty, "提示",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary> 显示确认对话框，用户点「确定」返回 true。</summary>
        public static bool Confirm(string msg)
        {
            return MessageBox.Show(msg ?? string.Empty, "确认",
                       MessageBoxButtons.OKCancel, MessageBoxIcon.Question)
                   == DialogResult.OK;
        }
    }
}
