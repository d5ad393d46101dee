// Stand-in for the Xamarin Insights crash-report SDK (namespace Xamarin): the service was
// discontinued and no registry serves its package. Only what ErrorLog calls is here, and a
// report goes nowhere; ErrorLog's own log file keeps the entry.
using System;
using System.Collections.Generic;

namespace Xamarin
{
    public static class Insights
    {
        public enum Severity { Warning, Error, Critical }

        public static void Report(Exception exception, Dictionary<string, string> extraData, Severity warningLevel)
        {
        }
    }
}
