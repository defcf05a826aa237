// Stands in for the manufacturing tools' utility library: sleeping and verbosity-based logging.
using System;
using System.Threading;

namespace Agilent.Apa.MfgTools.MfgUtils
{
    public enum LogVerbosityEnum
    {
        always,
        low,
        high,
        IVI,
        NORM,
        LOW
    }

    public static class MiscUtils
    {
        public static void sleep(int ms)
        {
            Thread.Sleep(ms);
        }
    }

    public static class LoggingUtils
    {
        public static void WriteTextBasedOnVerbosity(LogVerbosityEnum verbosity, string text)
        {
            Console.Error.WriteLine(verbosity + ": " + text);
        }
    }
}
