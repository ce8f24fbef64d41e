using System;
using System.Diagnostics;

namespace Device
{
    public static class Logger
    {
        /// <summary>
        /// Writes an error into the debug output stream.
        /// </summary>
        /// <param name="message">The message which should be written.</param>
        public static void Error(string message)
        {
            SendEvent(TraceEventType.Error, message);
        }
        /// <summary>
        /// Writes an error into the debug output stream.
        /// </summary>
        /// <param name="ex">The exception which should be written.</param>
        public static void Error(Exception ex)
        {
            // Only the message is written; the stack trace and inner exceptions are dropped.
            SendEvent(TraceEventType.Error, ex.Message);
        }

        /// <summary>
        /// Writes a warning into the debug output stream.
        /// </summary>
        /// <param name="message">The message which should be written.</param>
        public static void Warning(string message)
        {
            SendEvent(TraceEventType.Warning, message);
        }

        /// <summary>
        /// Writes an information into the debug output stream.
        /// </summary>
        /// <param name="message">The message which should be written.</param>
        public static void Info(string message)
        {
            SendEvent(TraceEventType.Information, message);
        }

        /// <summary>
        /// Writes an verbose output into the debug output stream.
        /// </summary>
        /// <param name="message">The message which should be written.</param>
        public static void Verbose(string message)
        {
            SendEvent(TraceEventType.Verbose, message);
        }

        /// <summary>
        /// Sends the message to the event stream.
        /// </summary>
        /// <param name="type">The message type.</param>
        /// <param name="message">The message which should be sent.</param>
        private static void SendEvent(TraceEventType type, string message)
        {
            string timeStamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            // Skips this method and the public Logger method that called it, so the reported
            // class, method and line are those of the code that called Logger. Moving this call
            // one level deeper would shift every report.
            StackFrame frame = new StackFrame(2, true);
            // The line number is only filled in when debug symbols are available; otherwise it
            // reads 0.
            int number = frame.GetFileLineNumber();
            string methodname = frame.GetMethod().Name;
            Type declaringType = frame.GetMethod().DeclaringType;
            // A frame can have no declaring type, so the class name falls back to empty.
            string classname = declaringType != null ? declaringType.FullName : string.Empty;

            // Output goes through Trace, so it only appears where a trace listener is attached and
            // TRACE is defined.
            Trace.WriteLine(string.Format("{0} - {1}::{2} (Line {3}): {4}", timeStamp, classname, methodname, number, message));
        }
    }
}
