/*
 * Writes a message and/or an exception's text to the Windows debug output through
 * OutputDebugString, with the process name in brackets in front; the one-argument overloads pass
 * null for the other part.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace MdaBridge
{
    public static class DebugView
    {
        private static readonly string Prefix = Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.FriendlyName);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern void OutputDebugString(string message);

        public static void Output(string message)
        {
            Output(null, message);
        }

        public static void Output(Exception ex)
        {
            Output(ex, null);
        }

        public static void Output(Exception ex, string message)
        {
            // With neither part present nothing is sent; otherwise the message line comes before
            // the exception text.
            if (ex == null && string.IsNullOrEmpty(message))
            {
                return;
            }

            StringBuilder sb = new StringBuilder();

            if (!string.IsNullOrEmpty(message))
            {
                sb.AppendLine(message);
            }

            if (ex != null)
            {
                sb.AppendLine(ex.ToString());
            }

            // Errors from the native call are swallowed so logging never throws into callers.
            try
            {
                string msg = sb.ToString();
                OutputDebugString($"[{Prefix}]{msg}");
            }
            catch
            {
                // ignored
            }
        }
    }
}
