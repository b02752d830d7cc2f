using DocuSign.eSign.Api;
using DocuSign.eSign.Client.Auth;
using MFiles.VAF;
using MFilesAPI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace DocuSignVaultApp
{
    /// <summary>
    /// The vault application that the M-Files server starts. It holds the DocuSign connection and the signing information that MFDocuSign collects.
    /// </summary>
    public class VaultApplication : VaultApplicationBase<Configuration>
    {
        /// <summary>
        /// The signing result of a signer that is a vault object.
        /// </summary>
        public class SignedObjectInfo
        {
            public int ObjId { get; set; }
            public string Name { get; set; }
            public string Email { get; set; }
            public string Timestamp { get; set; }
            public string Status { get; set; }
            public string Reason { get; set; }
        }

        /// <summary>
        /// The signing result of a signer that was added outside the vault.
        /// </summary>
        public class SignedInfo
        {
            public string Name { get; set; }
            public string Email { get; set; }
            public DateTime Timestamp { get; set; }
            public string Status { get; set; }
            public string Reason { get; set; }
        }

        public DocuSignTokens DocuSignTokens { get; private set; }

        /// <summary>
        /// Workflow id -> state id -> the state's tracked signing properties.
        /// </summary>
        public Dictionary<int, Dictionary<int, TrackedState>> trackSigningProcessPropertiesDict = new Dictionary<int, Dictionary<int, TrackedState>>();

        /// <summary>
        /// Object id -> workflow instance id -> the new results of the vault signers.
        /// </summary>
        public Dictionary<int, Dictionary<int, List<SignedObjectInfo>>> allNewSignersSignedObjectsInfo = new Dictionary<int, Dictionary<int, List<SignedObjectInfo>>>();

        /// <summary>
        /// Object id -> the new results of the signers added outside the vault.
        /// </summary>
        public Dictionary<int, List<SignedInfo>> allNewAddedSignersSignedInfo = new Dictionary<int, List<SignedInfo>>();

        public Configuration CurrentConfiguration() => Configuration;

        protected override void StartApplication()
        {
            DocuSignTokens = new DocuSignTokens
            {
                AccessToken = Configuration.DocuSign_Access_Token,
                AccountBaseUri = Configuration.DocuSign_Account_Base_Uri,
                ExpiresOn = Configuration.DocuSign_Access_Token_Expires
            };
            foreach (TrackedWorkflow workflow in Configuration.Tracked_Workflows)
            {
                trackSigningProcessPropertiesDict[workflow.WorkflowId] = workflow.States.ToDictionary(state => state.StateId);
            }
        }

        /// <summary>
        /// The DocuSign account that the API calls use.
        /// </summary>
        public OAuth.UserInfo.Account GetAccount()
        {
            return new OAuth.UserInfo.Account { AccountId = Configuration.DocuSign_Account_Id, BaseUri = Configuration.DocuSign_Account_Base_Uri };
        }

        /// <summary>
        /// Checks that a valid access token is held and that the DocuSign account answers.
        /// </summary>
        /// <returns>An empty string when the connection works, otherwise the reason why it doesn't.</returns>
        public string ConfirmDocuSignApiConnection()
        {
            if (DocuSignTokens == null || String.IsNullOrEmpty(DocuSignTokens.AccessToken))
                return "No DocuSign access token is held";
            if (DocuSignTokens.IsExpired())
                return "The DocuSign access token has expired";
            try
            {
                new AccountsApi(new MFDocuSign(this).GetClient()).GetAccountInformation(GetAccount().AccountId);
            }
            catch (Exception e)
            {
                return e.Message;
            }
            return "";
        }

        /// <summary>
        /// Brings one envelope's result into its vault object: the downloaded documents replace the object's files, and the envelope's status,
        /// the time of the latest change and the signers' results collected by MFDocuSign.Retrieve are set on the object.
        /// </summary>
        /// <param name="documents">The envelope and its downloaded documents.</param>
        /// <param name="objectVersionAndProperties">The vault object of the envelope.</param>
        /// <param name="vault">The vault that holds the object.</param>
        /// <param name="signingCancelled">True when the signing process was cancelled: the record then begins with the reason.</param>
        public void UploadToMFiles(MFDocuSignDocumentsIncoming documents, ObjectVersionAndProperties objectVersionAndProperties, Vault vault, bool signingCancelled)
        {
            int objectId = objectVersionAndProperties.ObjVer.ID;
            vault.ObjectFileOperations.ReplaceFiles(objectVersionAndProperties.ObjVer, documents.Documents.Select(document => new ObjectFile
            {
                Title = Path.GetFileNameWithoutExtension(document.Key),
                Extension = Path.GetExtension(document.Key).TrimStart('.'),
                Content = ReadAll(document.Value)
            }));

            List<SignedInfo> results = new List<SignedInfo>();
            if (allNewSignersSignedObjectsInfo.TryGetValue(objectId, out Dictionary<int, List<SignedObjectInfo>> signedObjects))
            {
                results.AddRange(signedObjects.Values.SelectMany(list => list).Select(info => new SignedInfo { Name = info.Name, Email = info.Email, Timestamp = ParseUtc(info.Timestamp), Status = info.Status, Reason = info.Reason }));
            }
            if (allNewAddedSignersSignedInfo.TryGetValue(objectId, out List<SignedInfo> addedSigners))
            {
                results.AddRange(addedSigners);
            }

            DateTime latestChange = results.Select(info => info.Timestamp.ToUniversalTime()).Concat(new[] { ParseUtc(documents.Envelope.StatusChangedDateTime) }).Max();
            List<string> record = results.Select(info => $"{info.Name} <{info.Email}> {info.Status} {info.Timestamp.ToUniversalTime():u} {info.Reason}".TrimEnd()).ToList();
            if (signingCancelled)
                record.Insert(0, "Signing cancelled: " + documents.Envelope.VoidedReason);

            PropertyValues values = new PropertyValues
            {
                new PropertyValue(Configuration.MF_PD_DocuSign_Status, documents.Envelope.Status),
                new PropertyValue(Configuration.MF_PD_DocuSign_LatestChange, latestChange),
                new PropertyValue((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefVersionComment, string.Join("\n", record))
            };
            vault.ObjectPropertyOperations.SetProperties(objectVersionAndProperties.ObjVer, values);
        }

        private static DateTime ParseUtc(string timestamp) =>
            DateTime.Parse(timestamp, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);

        private static byte[] ReadAll(Stream stream)
        {
            using (MemoryStream memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }
    }
}
