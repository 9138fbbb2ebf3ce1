// Working replacement of the host's SoftwarePatterns library (tracing): DebugTracer collects text and
// writes it with Trace(); DebugSystem and LMSTrace write at once. All output goes to
// System.Diagnostics.Trace.
using System;
using System.Text;

namespace SoftwarePatterns
{
    public class DebugTracer
    {
        private readonly StringBuilder m_Text = new StringBuilder();

        public void Write(Exception e)
        {
            m_Text.AppendLine(e.ToString());
        }

        public void Write(string text)
        {
            m_Text.Append(text);
        }

        public void WriteLine(string format, params object[] args)
        {
            m_Text.AppendLine(args.Length == 0 ? format : string.Format(format, args));
        }

        /// <summary>
        /// Writes the collected text to the trace log and empties the buffer.
        /// </summary>
        public void Trace()
        {
            System.Diagnostics.Trace.WriteLine(m_Text.ToString());
            m_Text.Clear();
        }
    }

    public static class DebugSystem
    {
        public static void Trace(string text)
        {
            System.Diagnostics.Trace.WriteLine(text);
        }
    }

    public static class LMSTrace
    {
        public static void Exception(Exception e)
        {
            System.Diagnostics.Trace.WriteLine(e.ToString());
        }

        /// <summary>
        /// Logs the message when the condition is false; does not throw.
        /// </summary>
        public static void Assert(bool condition, string message)
        {
            if (!condition)
            {
                System.Diagnostics.Trace.WriteLine("Assertion failed: " + message);
            }
        }
    }
}
