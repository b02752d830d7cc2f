using MFiles.VAF.Configuration;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace DocuSignVaultApp
{
    /// <summary>
    /// The configuration of the vault application, read from JSON.
    /// </summary>
    public class Configuration
    {
        /// <summary>
        /// The property that holds the DocuSign status of the envelope.
        /// </summary>
        public MFIdentifier MF_PD_DocuSign_Status { get; set; }

        /// <summary>
        /// The property that holds the time of the latest change brought in from DocuSign.
        /// </summary>
        public MFIdentifier MF_PD_DocuSign_LatestChange { get; set; }

        /// <summary>
        /// The DocuSign access token. Sign-in is not part of the vault application: the token is given here.
        /// </summary>
        public string DocuSign_Access_Token { get; set; }

        /// <summary>
        /// When the access token expires (UTC).
        /// </summary>
        public DateTime DocuSign_Access_Token_Expires { get; set; }

        public string DocuSign_Account_Id { get; set; }

        /// <summary>
        /// The REST base path of the account, such as https://demo.docusign.net/restapi.
        /// </summary>
        public string DocuSign_Account_Base_Uri { get; set; }

        /// <summary>
        /// The workflows whose signing process is tracked, with their states.
        /// </summary>
        public List<TrackedWorkflow> Tracked_Workflows { get; set; } = new List<TrackedWorkflow>();

        public AdvancedConfiguration AdvancedConf { get; set; } = new AdvancedConfiguration();

        /// <summary>
        /// Reads the configuration from a JSON file.
        /// </summary>
        public static Configuration Load(string path)
        {
            return JsonConvert.DeserializeObject<Configuration>(File.ReadAllText(path));
        }
    }

    /// <summary>
    /// A workflow whose signing process is tracked.
    /// </summary>
    public class TrackedWorkflow
    {
        public int WorkflowId { get; set; }
        public List<TrackedState> States { get; set; } = new List<TrackedState>();
    }

    /// <summary>
    /// A tracked state: the property that lists the signers still pending, or -1 when this vault application sends the envelope itself.
    /// </summary>
    public class TrackedState
    {
        public int StateId { get; set; }
        public int PendingSignersPropertyID { get; set; } = -1;
    }

    /// <summary>
    /// The envelope defaults and query limits.
    /// </summary>
    public class AdvancedConfiguration
    {
        public bool DocuSign_Default_Use_Account_Default_Notifications { get; set; }
        public bool DocuSign_Default_Envelope_Expire_Enabled { get; set; }
        public int DocuSign_Envelope_Expire_After_days { get; set; }
        public int DocuSign_Envelope_Expire_Warning_days { get; set; }
        public bool DocuSign_Default_Envelope_Reminder_Enabled { get; set; }
        public int DocuSign_Envelope_Reminder_After_days { get; set; }
        public int DocuSign_Envelope_Reminder_Frequency_days { get; set; }

        /// <summary>
        /// If true, a failed envelope creation is thrown to the caller instead of returning no envelope.
        /// </summary>
        public bool Prevent_Check_In_After_Envelope_Creation_Failure { get; set; }
        public bool DocuSign_Use_DocuSign_Query_Limiting { get; set; }

        /// <summary>
        /// With query limiting, the fewest remaining API queries with which envelope fetching goes on.
        /// </summary>
        public int DocuSign_Query_Limit { get; set; }
    }
}
