/*
 * Sends diagnostic text, or a message and an exception joined by a colon, to the Trace listeners.
 */
using System;
using System.Diagnostics;

namespace RhythmRascal.Util
{
    public static class DebugOut
    {
        public static void WriteException(Exception exception, string message)
        {
            Trace.WriteLine(message + ": " + exception);
        }

        public static void WriteLine(string text)
        {
            Trace.WriteLine(text);
        }
    }
}
