// Stand-in for Microsoft.AppCenter: start logs a screen-log line; the last session's crash report comes from the device setting GISAPP_CRASH.
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        public static void Start(string appSecret, params Type[] services)
            => Console.WriteLine("[AppCenter] Start " + string.Join(", ", services.Select(s => s.Name)));
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public static class Analytics { }
}

namespace Microsoft.AppCenter.Crashes
{
    public static class Crashes
    {
        public static Task<ErrorReport> GetLastSessionCrashReportAsync()
        {
            string text = Environment.GetEnvironmentVariable("GISAPP_CRASH");
            return Task.FromResult(string.IsNullOrEmpty(text) ? null : new ErrorReport { StackTrace = text });
        }
    }

    public class ErrorReport
    {
        public string StackTrace { get; set; }
    }
}
