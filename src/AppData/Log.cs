/*
 * Trace logging that is compiled out of callers unless TRACE is defined; only the params overload
 * writes anything.
 */
namespace AppData
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Text;

    internal static class Log
    {
        [Conditional("TRACE")]
        internal static void Trace(String value)
        {
        }

        [Conditional("TRACE")]
        internal static void Trace(DateTime dt)
        {
        }

        [Conditional("TRACE")]
        internal static void Trace(String value, params Object[] paras)
        {
            try
            {
                // With no arguments, String.Format is skipped, so braces stay literal. The
                // relative path resolves against the working directory, and any write error is
                // ignored.
                File.AppendAllText("quatetro-launcher-trace.txt", (((paras == null) || (paras.Length == 0)) ? value : String.Format(value, paras)) + "\r\n", Encoding.UTF8);
            }
            catch (Exception)
            {
            }
        }
    }
}
