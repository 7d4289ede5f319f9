/*
 * Holds the result of probing the print service. Its string and array fields start empty rather
 * than null.
 */
using System;
using System.Net.Sockets;
using System.Net.WebSockets;

namespace ScaleTool.Print
{
    public class LodopInfo
    {
        public bool Installed;
        public string Version = string.Empty;
        public string[] Printers = new string[0];
        public string DefaultPrinter = string.Empty;
        public string Error = string.Empty;
    }
}
