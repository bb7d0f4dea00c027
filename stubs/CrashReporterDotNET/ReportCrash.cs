// Stand-in for the CrashReporterDotNET crash-report service, which no package registry here
// serves: instead of mailing the report, it writes it to a file in the user's temp folder.
using System;
using System.IO;

namespace CrashReporterDotNET
{
    public class ReportCrash
    {
        public string ToEmail { get; set; }

        public void Send(Exception exception)
        {
            var file = Path.Combine(Path.GetTempPath(), "MuteApp-crash-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt");
            File.WriteAllText(file, "To: " + ToEmail + Environment.NewLine + exception);
        }
    }
}
