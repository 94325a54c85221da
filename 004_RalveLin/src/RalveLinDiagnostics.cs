using System.Diagnostics;
using System.Text;

namespace RalveLin
{
    /// <summary>
    /// Writes diagnostic lines through System.Diagnostics.Trace. A line is written only when its
    /// level is enabled by the "RalveLin" trace switch of the application configuration (off by
    /// default).
    /// </summary>
    public static class RalveLinDiagnostics
    {
        private static readonly TraceSwitch traceSwitch = new TraceSwitch("RalveLin", "RalveLin communication");

        public static void TraceWriteLine(TraceLevel level, string message)
        {
            if (traceSwitch.Level >= level && level != TraceLevel.Off)
            {
                Trace.WriteLine(message, level.ToString());
            }
        }

        /// <summary>
        /// Adds the frame as identifier, length and its 8 data bytes in hex, for example
        /// "0x605 [8] C6 00 20 00 0A 00 00 00".
        /// </summary>
        public static void TraceWriteLine(TraceLevel level, string message, CANMsg canMsg)
        {
            if (traceSwitch.Level >= level && level != TraceLevel.Off)
            {
                StringBuilder sb = new StringBuilder(message);
                if (canMsg == null)
                {
                    sb.Append(" (none)");
                }
                else
                {
                    sb.AppendFormat(" 0x{0:X3} [{1}]", canMsg.Ident, canMsg.Length);
                    for (int i = 0; i < canMsg.bData.Length; i++)
                    {
                        sb.AppendFormat(" {0:X2}", canMsg.bData[i]);
                    }
                }
                Trace.WriteLine(sb.ToString(), level.ToString());
            }
        }
    }
}
