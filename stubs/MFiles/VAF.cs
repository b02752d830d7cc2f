// Stand-in for the M-Files server's vault application framework (MFiles.VAF): the base class that
// the host starts, the event log (standard error here) and the configuration's identifiers.
using System;
using MFilesAPI;

namespace MFiles.VAF
{
    /// <summary>
    /// The base of a vault application. The host calls Start with the vault and the application's configuration.
    /// </summary>
    public abstract class VaultApplicationBase<TConfiguration>
    {
        public Vault PermanentVault { get; private set; }
        protected TConfiguration Configuration { get; private set; }

        public void Start(Vault vault, TConfiguration configuration)
        {
            PermanentVault = vault;
            Configuration = configuration;
            StartApplication();
        }

        protected virtual void StartApplication()
        {
        }
    }
}

namespace MFiles.VAF.Common
{
    /// <summary>
    /// The host's event log, written to standard error.
    /// </summary>
    public static class SysUtils
    {
        public static void ReportErrorToEventLog(string message) => Console.Error.WriteLine("Error: " + message);

        public static void ReportErrorToEventLog(string message, Exception e) => ReportErrorToEventLog(message + "\n" + e);

        public static void ReportErrorMessageToEventLog(string message, Exception e) => ReportErrorToEventLog(message + e.Message);

        public static void ReportInfoToEventLog(string message) => Console.Error.WriteLine("Info: " + message);
    }
}

namespace MFiles.VAF.Configuration
{
    /// <summary>
    /// The id of a vault element (such as a property definition) named in the configuration.
    /// </summary>
    public class MFIdentifier
    {
        public int ID { get; set; }

        public static implicit operator int(MFIdentifier identifier) => identifier.ID;
    }
}
