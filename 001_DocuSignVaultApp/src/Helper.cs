using MFiles.VAF.Common;
using MFilesAPI;

namespace DocuSignVaultApp
{
    public static class Helper
    {
        /// <summary>
        /// If true, informational messages and warnings are written to the event log.
        /// </summary>
        public static bool debug = false;

        public static void ReportInfoToEventLog(string message)
        {
            if (debug)
                SysUtils.ReportInfoToEventLog(message);
        }

        /// <summary>
        /// The API query limit, the remaining queries and the reset time, as DocuSign's rate-limit headers give them.
        /// </summary>
        public static string[] ApiStatuses(string limit, string remaining, string reset)
        {
            return new string[] { limit, remaining, reset };
        }

        public static string ObjVerToString(ObjVer objVer)
        {
            return $"({objVer.ID}-{objVer.Version})";
        }
    }
}
