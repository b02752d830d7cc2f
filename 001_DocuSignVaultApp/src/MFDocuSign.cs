using DocuSign.eSign.Api;
using DocuSign.eSign.Client;
using DocuSign.eSign.Model;
using MFiles.VAF.Common;
using MFilesAPI;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Collections.Generic;

namespace DocuSignVaultApp
{
    public class MFDocuSign
    {
        /// <summary>
        /// These are compared with == against DocuSign status strings, so case and spelling must
        /// match exactly.
        /// </summary>
        public const string StatusCompleted = "completed";
        public const string StatusVoided = "voided";
        public const string StatusDeleted = "deleted";
        public const string StatusDeclined = "declined";
        public const string StatusTimedOut = "timedout";
        public const string StatusSent = "sent";
        public const string StatusDelivered = "delivered";
        public const string StatusRemoved = "removed";
        public const string StatusCreated = "created";

        public const string DsEmailProviderName = "ds_email";
        public const string DsElectronicProviderName = "UniversalSignaturePen_ImageOnly";
        public const string EuAdvancedProviderName = "UniversalSignaturePen_OpenTrust_Hash_TSP";
        public const string IdNowProviderName = "DocuSign_EU_Qualified_IDnow_TSP";
        public const string SignerHeldEuQualifiedProviderName = "UniversalSignaturePen_Signer_Held_EU_Qualified";

        /// <summary>
        /// This value serves both as the batch size for status queries and as the remaining-query
        /// threshold for the low-limit warning.
        /// </summary>
        public const int WarnLimit = 50;

        public VaultApplication VaultApp { get; private set; }

        /// <summary>
        /// This class is used for fetching and uploading documents from and to DocuSign.
        /// </summary>
        /// <param name="vaultApp">The VaultApplication object of the DocuSignVaultApp, with which the DocuSignClient is constructed.</param>
        public MFDocuSign(VaultApplication vaultApp)
        {
            VaultApp = vaultApp;
        }

        /// <summary>
        /// Constructs a DocuSignClient object with the DocuSign account base Uri address and adding an authorization header with the access token to the default configuration object.
        /// </summary>
        /// <returns>The constructed DocuSignClient object.</returns>
        public DocuSignClient GetClient()
        {
            // A new client is built on every call, so the bearer header is added exactly once,
            // with the token current at that moment.
            DocuSignClient client = new DocuSignClient(VaultApp.DocuSignTokens.AccountBaseUri);
            client.Configuration.DefaultHeader.Add("Authorization", "Bearer " + VaultApp.DocuSignTokens.AccessToken);

            return client;
        }

        /// <summary>
        /// Sends an envelope via DocuSign account in order to execute the "send for signing with workflow" process.
        /// </summary>
        /// <param name="mfDocs">The MFDocuSignDocumentsOutgoing object.</param>
        /// <param name="mfSigners">The MFDocuSignSigners object.</param>
        /// <param name="message">Subject for the envelope.</param>
        /// <param name="bodyMessage">Message of the envelope</param>
        /// <param name="restrictedDocIDsList">Document IDs of the documents that are restricted as per the workflow state configuration.</param>
        /// <param name="allowedSignerGroupPropertyIDs">The property def ids of the object properties in the documents that can contain <see cref="Signer.GroupId"/></param>
        /// <param name="verifySignerID">If true:
        /// The signers are asked to verify their identity by logging in to M-Files.
        /// Note: Requires identity verification option to be turned on in the DocuSign account.</param>
        /// <returns>An EnvelopeSummary object.</returns>
        public EnvelopeSummary Upload(MFDocuSignDocumentsOutgoing mfDocs, MFDocuSignSigners mfSigners, string message, string bodyMessage,
                                      List<string> restrictedDocIDsList, List<int> allowedSignerGroupPropertyIDs, bool verifySignerID, string carbonCopies, bool ccSeeRestricted)
        {
            // A non-empty status string means the connection failed. Here that stops the send,
            // whereas Retrieve and voidSigningProcess only log it and return null.
            String connectionStatus = VaultApp.ConfirmDocuSignApiConnection();
            if (!String.IsNullOrEmpty(connectionStatus))
            {
                throw new InformationalException("The DocuSign API connection couldn't be set up.\n\n" + connectionStatus + ". \nFor more information, contact your M-Files administrator.");
            }

            DocuSignClient client = GetClient();
            String workflowId = "";
            if (verifySignerID)
            {
                try
                {
                    // Only the first identity-verification workflow of the account is used. An
                    // empty list or a failed call ends up as the ArgumentException below, with the
                    // original exception kept as the inner one.
                    workflowId = new AccountsApi(client).GetAccountIdentityVerification(VaultApp.GetAccount().AccountId).IdentityVerification[0].WorkflowId;
                }
                catch (Exception e)
                {
                    throw new ArgumentException($"The identity of the configured DocuSign account couldn't be verified in the vault {VaultApp.PermanentVault.Name} {VaultApp.PermanentVault.GetGUID()}. Make sure that \"Require Electronic Identification\" is set to \"Yes\" in the DocuSign integration configuration and \"Identity Verification\" has been set up for the DocuSign account.", e);
                }
            }

            // Define an envelope to be sent.
            EnvelopeDefinition envelopeDefinition = new EnvelopeDefinition
            {
                EmailSubject = message,
                EmailBlurb = bodyMessage
            };

            var advConf = VaultApp.CurrentConfiguration().AdvancedConf;

            var accountDefaultNotificstions = advConf.DocuSign_Default_Use_Account_Default_Notifications.ToString();
            var expireEnabled = advConf.DocuSign_Default_Envelope_Expire_Enabled.ToString();
            var expireAfter = advConf.DocuSign_Envelope_Expire_After_days;
            var warnDaysBeforeExpire = advConf.DocuSign_Envelope_Expire_Warning_days;

            // When the warning would fall on or after the expiry day, it is dropped entirely. For
            // example, expire after 30 and warn 30 becomes warn 0, while expire after 30 and warn
            // 5 stays at 5.
            if (warnDaysBeforeExpire >= expireAfter)
                warnDaysBeforeExpire = 0; // We should never exceed expiration date, as it will effectively block the envelope from being sent. 
                
            var expireAfterString = expireAfter.ToString(); 
            var warnBeforeExpireString = warnDaysBeforeExpire.ToString();
            var expirations = new Expirations(expireAfterString, expireEnabled, warnBeforeExpireString);

            var reminderEnabled = advConf.DocuSign_Default_Envelope_Reminder_Enabled.ToString();
            var reminderAfter = advConf.DocuSign_Envelope_Reminder_After_days.ToString();
            var reminderFrequency = advConf.DocuSign_Envelope_Reminder_Frequency_days.ToString();
            var reminders = new Reminders(reminderAfter, reminderEnabled, reminderFrequency);

            envelopeDefinition.Notification = new Notification(expirations, reminders, accountDefaultNotificstions);

            // Add the documents to the envelope.
            envelopeDefinition.Documents = mfDocs.ToDocuSignDocuments();

            // Create the recipients for the envelope.
            envelopeDefinition.Recipients = new Recipients();

            // Add the signers to the envelope.
            envelopeDefinition.Recipients.Signers = mfSigners.ToDocuSignSigners(mfDocs.GetDocumentTags(), restrictedDocIDsList, allowedSignerGroupPropertyIDs, workflowId);

            // DocuSign requires a signer for a workflow send. This check is also what makes
            // indexing the last signer below valid.
            if (envelopeDefinition.Recipients.Signers.Count == 0)
            {
                throw new InformationalException("No signers for document. Signing via Workflow requires one or more signers in document properties.");
            }

            //Add carbon copies
            if (!string.IsNullOrWhiteSpace(carbonCopies))
            {
                // Any mix of commas, semicolons, newlines and spaces separates addresses. Empty
                // pieces from doubled separators are dropped, but duplicates are kept and each one
                // becomes its own recipient.
                IEnumerable<string> split = carbonCopies.Split(new char[] { ',', ';', '\n', ' '}).Select(p => p.Trim()).Where(p => !string.IsNullOrEmpty(p));
                List<CarbonCopy> copies = new List<CarbonCopy>();
                // The signer check above guarantees at least one signer here. If the last signer
                // has RecipientId "3", the copies get "4", "5" and so on, so their IDs never clash
                // with a signer's. RecipientId must parse as an integer or Convert.ToInt32 throws.
                int recipientId = Convert.ToInt32(envelopeDefinition.Recipients.Signers[envelopeDefinition.Recipients.Signers.Count - 1].RecipientId) + 1; //Carbon copies id are added after the last signer
                foreach (var sp in split)
                {
                    var cc = new CarbonCopy();
                    cc.RecipientId = recipientId.ToString();
                    cc.Name = sp;
                    // The address doubles as the display name because only addresses are given.
                    cc.Email = sp;

                    // Copy recipients are kept away from restricted documents unless
                    // ccSeeRestricted is set. With an empty restricted list nothing is excluded.
                    if (restrictedDocIDsList.Any() && !ccSeeRestricted)
                    {
                        cc.ExcludedDocuments = restrictedDocIDsList;
                    }

                    copies.Add(cc);
                    recipientId += 1;
                }

                envelopeDefinition.Recipients.CarbonCopies = copies;
            }

            // Request that the envelope be sent by setting |status| to "sent".
            // To request that the envelope be created as a draft, set to "created".
            envelopeDefinition.Status = StatusSent;

            // Use the EnvelopesApi to create and send the signature request.
            EnvelopesApi envelopesApi = new EnvelopesApi(client);

            EnvelopeSummary results;
            try
            {
                results = envelopesApi.CreateEnvelope(VaultApp.GetAccount().AccountId, envelopeDefinition);
            }
            catch (Exception e)
            {
                SysUtils.ReportErrorToEventLog($"Creating the envelope in DocuSign failed in vault {VaultApp.PermanentVault.Name} {VaultApp.PermanentVault.GetGUID()}.", e);
                // Whether a failed creation stops the caller or lets it carry on depends on
                // configuration. When it carries on, this method returns null, so callers must
                // handle a null summary.
                if (advConf.Prevent_Check_In_After_Envelope_Creation_Failure)
                    throw;
                
                return null;
            }
            Helper.ReportInfoToEventLog($"EnvelopeSummary:\n{JsonConvert.SerializeObject(results)}");
            return results;
        }

        /// <summary>
        /// Retrieves updated envelopes from DocuSign and downloads the signed documents from DocuSign and passes the envelope and documents to be uploaded to M-Files.
        /// </summary>
        public List<MFDocuSignDocumentsIncoming> Retrieve(Dictionary<string, ObjectVersionAndProperties> envelopeObjectDict, Configuration configuration, int[] docuSignWorkflows, int[] sentForSigningStates, ref List<string> itemsToFinalize, ref string[] statuses)
        {
            String connectionStatus = VaultApp.ConfirmDocuSignApiConnection();
            if (!String.IsNullOrEmpty(connectionStatus))
            {
                SysUtils.ReportErrorToEventLog("The DocuSign API connection couldn't be set up.\n\n" + connectionStatus);
                return null;
            }

            // Initialize the return collection
            List<MFDocuSignDocumentsIncoming> docsList = new List<MFDocuSignDocumentsIncoming>();
            // Initialize the API.
            var api = new EnvelopesApi(GetClient());
            // Fetching informational data for api query limit status
            string apiQueryLimit = "0";
            string apiQueryLimitRemaining = "0";
            string apiQueryLimitReset = "";
            bool limitApproaching = false;

            //Send query with maximum 50 envelopes at a time to avoid long query times
            var counter = 0;
            int groupSize = WarnLimit;
            // The counter is captured and incremented once per key in order, so keys are split
            // into chunks of WarnLimit. For example, 120 envelope IDs become groups of 50, 50 and
            // 20.
            var envelopeIdsGroups = envelopeObjectDict.Keys.GroupBy(x => counter++ / groupSize).Select(g => g.ToList()).ToList();

            foreach (var envelopeIdsGroup in envelopeIdsGroups)
            {
                //Create request information for getting envelope statuses (fetched just for envelopes sent by our current instance)
                EnvelopesApi.ListStatusChangesOptions qOptions = new EnvelopesApi.ListStatusChangesOptions();
                qOptions.envelopeIds = string.Join(";", envelopeIdsGroup.ToArray());
                qOptions.include = "recipients";

                Helper.ReportInfoToEventLog($"Fetching statuses for envelopes: {qOptions.envelopeIds}");

                bool successfulStatusFetch = true;
                ApiResponse<EnvelopesInformation> response = null;

                try
                {
                    response = api.ListStatusChangesWithHttpInfo(VaultApp.GetAccount().AccountId, qOptions);
                }
                catch (ApiException e)
                {
                    successfulStatusFetch = false;
                    SysUtils.ReportErrorToEventLog($"Failed to execute DocuSign API query.\n{e.ErrorCode}:{e.Message}");
                }
                catch (Exception e)
                {
                    successfulStatusFetch = false;
                    SysUtils.ReportErrorToEventLog($"Failed to execute DocuSign API query.\n{e.Message}");
                }
                
                if (response != null && response.Data.Envelopes != null)
                {
                    // IDs that were asked for but are absent from the reply are handed to the
                    // caller for finalizing. This happens only when a reply arrived, so a failed
                    // query finalizes nothing.
                    itemsToFinalize.AddRange(GetItemsToRemove(envelopeIdsGroup, response.Data.Envelopes));
                }

                if (successfulStatusFetch)
                {
                    //Fetching api limit information
                    response.Headers.TryGetValue("X-RateLimit-Limit", out apiQueryLimit);
                    response.Headers.TryGetValue("X-RateLimit-Remaining", out apiQueryLimitRemaining);
                    response.Headers.TryGetValue("X-RateLimit-Reset", out apiQueryLimitReset);
                
                    Helper.ReportInfoToEventLog($"EnvelopesInformation: {response.Data.ToJson()}");

                    foreach (DocuSign.eSign.Model.Envelope envelope in response.Data.Envelopes ?? Enumerable.Empty<DocuSign.eSign.Model.Envelope>())
                    {
                        //Breaking loop if documents are backing up
                        if (configuration.AdvancedConf.DocuSign_Use_DocuSign_Query_Limiting)
                        {
                            // apiQueryLimitRemaining is also refreshed after each recipients call,
                            // so the check reflects every request made so far. Hitting the
                            // configured floor returns only the documents gathered up to this
                            // point.
                            if (int.Parse(apiQueryLimitRemaining) < configuration.AdvancedConf.DocuSign_Query_Limit)
                            {
                                statuses = Helper.ApiStatuses(apiQueryLimit, apiQueryLimitRemaining, apiQueryLimitReset);
                                SysUtils.ReportErrorToEventLog("DocuSign envelope fetching is limited because the amount of envelope status queries is low.");
                                return docsList;
                            }
                        }
                        //Checking if envelope fetch rate limit is approaching for warning text 
                        else if (int.Parse(apiQueryLimitRemaining) - WarnLimit < 0)
                        {
                            limitApproaching = true;
                        }
                        //Flag is used to determine during envelope traversal if item is restored or updated from last state.
                        bool sourceRestoreFlag = false;

                        // Compare the envelope info with our metadata and don't fetch signer info unless needed
                        if (CheckStatusOrRecipientChanges(envelopeObjectDict[envelope.EnvelopeId], envelope, configuration))
                        {
                            // An expired token ends the pass early with partial results, and the
                            // statuses are still reported. The remaining envelopes are picked up
                            // on a later run.
                            if (VaultApp.DocuSignTokens.IsExpired())
                            {
                                statuses = Helper.ApiStatuses(apiQueryLimit, apiQueryLimitRemaining, apiQueryLimitReset);
                                return docsList;
                            }

                            // Recipients are fetched only for envelopes whose status or signer
                            // timestamps differ from the vault metadata, which saves API queries.
                            ApiResponse<Recipients> recipientsResponse = api.ListRecipientsWithHttpInfo(VaultApp.GetAccount().AccountId, envelope.EnvelopeId);
                            recipientsResponse.Headers.TryGetValue("X-RateLimit-Remaining", out apiQueryLimitRemaining);
                            if(SignerSigningStatus(recipientsResponse.Data, envelopeObjectDict[envelope.EnvelopeId], sentForSigningStates))
                            {
                                sourceRestoreFlag = true;
                            }

                            //Checking for final states and outdated  old items that should be restored or providing update data
                            if (FinalState(envelope.Status))
                            {
                                sourceRestoreFlag = true;
                            }

                            //Checking if document is sent with quick send
                            if(CheckAdHocChanges(envelopeObjectDict[envelope.EnvelopeId], envelope, configuration, docuSignWorkflows))
                            {
                                sourceRestoreFlag = true;
                            }

                            // Get the envelope documents and update metadata 
                            if(sourceRestoreFlag)
                            {
                                try
                                {
                                    docsList.Add(new MFDocuSignDocumentsIncoming(api, envelope, VaultApp.GetAccount().AccountId, VaultApp));
                                }
                                catch (Exception e)
                                {
                                    SysUtils.ReportErrorToEventLog($"Failed to add documents and update status for envelope {envelope.EnvelopeId}.\n{e.Message}");
                                    //Continue in order not to remove successfully added envelopes from processing. Failed envelopes will be processed again.
                                    continue;
                                }
                            }
                        }
                    }
                }
            }
            //Checking threshold for warning
            if (Helper.debug && limitApproaching)
            {
                SysUtils.ReportErrorToEventLog($"The number of the remaining DocuSign API queries is low. This can cause envelope sending or receiving to fail.");
            }
            // Statuses are always set on a full pass, so the caller sees the latest rate-limit
            // headers.
            statuses = Helper.ApiStatuses(apiQueryLimit, apiQueryLimitRemaining, apiQueryLimitReset);
            return docsList;
        }

        /// <summary>
        /// Cancels DocuSign's signing process by changing the envelope's status property to "voided" and then retrieves the latest status from DocuSign by adding one signed or one envelope to the M-Files vault.
        /// </summary>
        /// <param name="envelopeID">The Envelope ID identifies the envelope.</param>
        /// <param name="voidSigningMessage">The message that tells why the signing process has been canceled.</param>
        /// <param name="objVersionAndProperties">The corresponding local ObjectVersionAndProperties object, used to determine which documents are uploaded.</param>
        /// <param name="vault">The Vault object of the newly created DocuSignVaultApp client.</param>
        /// <returns>EnvelopeUpdateSummary containing information like the envelope url and ID.</returns>
        public EnvelopeUpdateSummary voidSigningProcess(string envelopeID, string voidSigningMessage, ObjectVersionAndProperties objVersionAndProperties, Vault vault)
        {
            //Confirm api connection
            String connectionStatus = VaultApp.ConfirmDocuSignApiConnection();
            if (!String.IsNullOrEmpty(connectionStatus))
            {
                SysUtils.ReportErrorToEventLog("The DocuSign API connection couldn't be set up.\n\n" + connectionStatus);
                return null;
            }

            EnvelopesApi api = new EnvelopesApi(GetClient());
            String accountId = VaultApp.GetAccount().AccountId;

            Envelope envelope = null;
            EnvelopeUpdateSummary response = null;
            List<MFDocuSignDocumentsIncoming> docsInContainerList = new List<MFDocuSignDocumentsIncoming>();
            
            try
            {
                envelope = api.GetEnvelope(accountId, envelopeID);
            }
            catch (Exception e)
            {
                throw new InformationalException( $"Sorry, but you can't cancel the signing process in {VaultApp.PermanentVault.Name} {VaultApp.PermanentVault.GetGUID()} because the value of the Envelope ID property has been changed after the process was started.\n\n" + e.Message);
            }

            // The envelope that was just read is sent back with voided status and the reason. This
            // update fails once signing is completed, which the catch below reports.
            envelope.Status = StatusVoided;
            envelope.VoidedReason = voidSigningMessage;
            // PurgeState is cleared so the read value is not sent back in the update.
            envelope.PurgeState = null;

            try
            {
                response = api.Update(accountId, envelopeID, envelope);
            }
            catch (Exception e)
            {
                throw new InformationalException($"Sorry, but you can't cancel the signing process in {VaultApp.PermanentVault.Name} {VaultApp.PermanentVault.GetGUID()} because the signing process has already been completed.\n\n" + e.Message);
            }

            // The envelope is read again so the documents and status stored in the vault reflect
            // the voided state.
            envelope = api.GetEnvelope(accountId, envelopeID);
            docsInContainerList.Add(new MFDocuSignDocumentsIncoming(api, envelope, accountId, VaultApp));

            try
            {
                //Upload the documents that are in the container
                foreach (var documents in docsInContainerList)
                {
                    VaultApp.UploadToMFiles(documents, objVersionAndProperties, vault, true);
                }
            }
            finally
            {
                //Close the streams, they are no longer needed
                foreach (var documents in docsInContainerList)
                    documents.Dispose();
            }

            return response;
        }

        /// <summary>
        /// Returns true when any signer the vault tracks has completed or failed. It also refills
        /// the per-object collections of new signing information that VaultApp uses later.
        /// </summary>
        private bool SignerSigningStatus(Recipients recipients, ObjectVersionAndProperties objectVersionAndProperties, int[] sentForSigningStates)
        {
            bool changedFlag = false;
            List<int> pendingSignersObjects = new List<int>();
            bool thisInstanceSentThisEnvelope = false;

            int workflowId = objectVersionAndProperties.Vault.ObjectPropertyOperations.GetWorkflowState(objectVersionAndProperties.ObjVer).Workflow.Value.GetLookupID();
            int stateId = -1;
            PropertyValue stateProperty = objectVersionAndProperties.Properties.GetProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefState);
            if (stateProperty != null && !stateProperty.Value.IsNULL())
            {
                stateId = stateProperty.Value.GetLookupID();
            }

            // If the workflow is not tracked but the object is still in a sent-for-signing state,
            // signer progress is ignored for now.
            if (!VaultApp.trackSigningProcessPropertiesDict.ContainsKey(workflowId) && sentForSigningStates.Contains(stateId))
            {
                return false;
            }
            if (VaultApp.trackSigningProcessPropertiesDict.ContainsKey(workflowId))
            {
                foreach (var pair in VaultApp.trackSigningProcessPropertiesDict[workflowId])
                {
                    // PendingSignersPropertyID -1 marks an instance that sent the envelope itself,
                    // and then every signer counts.
                    if (pair.Value.PendingSignersPropertyID == -1)
                    {
                        thisInstanceSentThisEnvelope = true;
                    }
                    else
                    {
                        PropertyValue lookupValue = objectVersionAndProperties.Properties.SearchForPropertyEx(pair.Value.PendingSignersPropertyID, true);
                        if (lookupValue != null)
                        {
                            foreach (var lookup in lookupValue.TypedValue.GetValueAsLookups())
                            {
                                pendingSignersObjects.Add(lookup.Item);
                            }
                        }
                    }
                }
            }

            // The collections for this object are reset on each call, so only information from the
            // current pass remains.
            if (VaultApp.allNewSignersSignedObjectsInfo.ContainsKey(objectVersionAndProperties.ObjVer.ID))
            {
                VaultApp.allNewSignersSignedObjectsInfo[objectVersionAndProperties.ObjVer.ID].Clear();
            }
            else
            {
                VaultApp.allNewSignersSignedObjectsInfo.Add(objectVersionAndProperties.ObjVer.ID, new Dictionary<int, List<VaultApplication.SignedObjectInfo>>());
            }
            if (VaultApp.allNewAddedSignersSignedInfo.ContainsKey(objectVersionAndProperties.ObjVer.ID))
            {
                VaultApp.allNewAddedSignersSignedInfo[objectVersionAndProperties.ObjVer.ID].Clear();
            }
            else
            {
                VaultApp.allNewAddedSignersSignedInfo.Add(objectVersionAndProperties.ObjVer.ID, new List<VaultApplication.SignedInfo>());
            }

            foreach (var signer in recipients.Signers)
            {
                int objID = -1;
                int workflowInstanceID = -1;

                // CustomFields[0] holds the signer object ID and CustomFields[1] holds the
                // workflow instance ID. Both must parse as integers. A missing or empty first
                // field leaves objID at -1, which means a signer added outside the vault.
                if (signer.CustomFields != null && signer.CustomFields.Count > 0 && signer.CustomFields[0] != "")
                {
                    objID = int.Parse(signer.CustomFields[0]);
                    if (signer.CustomFields.Count > 1)
                    {
                        workflowInstanceID = int.Parse(signer.CustomFields[1]);
                    }
                }
                // An empty pending list means all signers count.
                if (((pendingSignersObjects.Contains(objID) || pendingSignersObjects.Count == 0) || thisInstanceSentThisEnvelope || objID == -1))
                {
                    if (Completed(signer.Status) || Failed(signer.Status))
                    {
                        string statusTimestamp = "";
                        bool newInfoFlag = true;
                        string reason = "";

                        if (Completed(signer.Status))
                        {
                            statusTimestamp = signer.SignedDateTime;
                        }
                        else
                        {
                            statusTimestamp = signer.DeclinedDateTime;
                            if (!String.IsNullOrEmpty(signer.DeclinedReason))
                            {
                                reason = "\"" + signer.DeclinedReason + "\"";
                            }
                        }
                        if (objID != -1 && ((pendingSignersObjects.Contains(objID) || pendingSignersObjects.Count == 0) || thisInstanceSentThisEnvelope) || objID == -1)
                        {
                            if (objectVersionAndProperties.Vault.ObjectPropertyOperations.GetProperties(objectVersionAndProperties.ObjVer).Exists(VaultApp.CurrentConfiguration().MF_PD_DocuSign_LatestChange.ID))
                            {
                                DateTime latestChange = (DateTime)objectVersionAndProperties.Vault.ObjectPropertyOperations.GetProperty(objectVersionAndProperties.ObjVer, VaultApp.CurrentConfiguration().MF_PD_DocuSign_LatestChange.ID).TypedValue.Value;
                                DateTime timeStamp = DateTime.Parse(statusTimestamp, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal);
                                // The fraction of a second is cut so the comparison works at second
                                // precision against the stored latest change. For example,
                                // 12:29:10.6745817 becomes 12:29:10, which does not count as newer
                                // than a stored 12:29:10.
                                timeStamp = timeStamp.AddTicks(-(timeStamp.Ticks % TimeSpan.TicksPerSecond));
                                if (timeStamp <= latestChange)
                                {
                                    newInfoFlag = false;
                                }
                            }
                        }

                        // Only signers whose timestamp is later than the stored latest change are
                        // recorded. Vault signers are grouped by workflow instance, and added
                        // signers are kept in a flat list.
                        if (newInfoFlag)
                        {
                            if (objID != -1 && workflowInstanceID != -1)
                            {
                                if (VaultApp.allNewSignersSignedObjectsInfo[objectVersionAndProperties.ObjVer.ID].ContainsKey(workflowInstanceID))
                                {
                                    VaultApp.allNewSignersSignedObjectsInfo[objectVersionAndProperties.ObjVer.ID][workflowInstanceID].Add(new VaultApplication.SignedObjectInfo { ObjId = objID, Name = signer.Name, Email = signer.Email, Timestamp = statusTimestamp, Status = signer.Status, Reason = reason });
                                }
                                else
                                {
                                    VaultApp.allNewSignersSignedObjectsInfo[objectVersionAndProperties.ObjVer.ID].Add(workflowInstanceID, new List<VaultApplication.SignedObjectInfo> { new VaultApplication.SignedObjectInfo { ObjId = objID, Name = signer.Name, Email = signer.Email, Timestamp = statusTimestamp, Status = signer.Status, Reason = reason } });
                                }
                            }
                            else if (objID == -1)
                            {
                                VaultApp.allNewAddedSignersSignedInfo[objectVersionAndProperties.ObjVer.ID].Add(new VaultApplication.SignedInfo { Name = signer.Name, Email = signer.Email, Timestamp = DateTime.Parse(statusTimestamp), Status = signer.Status, Reason = reason });
                            }
                        }

                        // The change flag is set for any completed or failed signer, even one
                        // already recorded, so the envelope is processed again.
                        changedFlag = true;
                    }
                }
            }
            return changedFlag;
        }

        /// <summary>
        /// Creates an envelope that results in a link to docusign website that will sign the document.
        /// </summary>
        /// <param name="documents"><see cref="MFDocuSignDocumentsOutgoing">Documents</see></param>
        /// <param name="accountId">DocuSign account ID</param>
        /// <param name="subject">Subject</param>
        /// <param name="message">Message</param>
        /// <param name="statusChanged">Last status change in DocuSign</param>
        /// <returns>Url to DocuSign</returns>
        public string CreateEnvelope( List<DocuSign.eSign.Model.Document> documents, String accountId, String subject, String message, ref string envId, ref string statusChanged)
        {
            // Initialize the API.
            EnvelopesApi envelopesApi = new EnvelopesApi(GetClient());

            // Define an envelope to be sent.
            EnvelopeDefinition envelopeDefinition = new EnvelopeDefinition
            {
                EmailSubject = subject,
                EmailBlurb = message
            };

            // Allow account default notifications (disabled by default)
            string accountDefaultNotificstions = VaultApp.CurrentConfiguration().AdvancedConf.DocuSign_Default_Use_Account_Default_Notifications.ToString();

            // Initialize expirations
            string expireEnabled = VaultApp.CurrentConfiguration().AdvancedConf.DocuSign_Default_Envelope_Expire_Enabled.ToString();
            string expireAfter = VaultApp.CurrentConfiguration().AdvancedConf.DocuSign_Envelope_Expire_After_days.ToString(); // How many days before an envelope expires
            string warnBeforeExpire = VaultApp.CurrentConfiguration().AdvancedConf.DocuSign_Envelope_Expire_Warning_days.ToString(); // How many days before expirations sender is sent an WARNING!
            // Unlike Upload, this does not cap the warning days against the expiry days.
            Expirations expirations = new Expirations( expireAfter, expireEnabled, warnBeforeExpire);

            // Initialize reminders
            string reminderEnabled = VaultApp.CurrentConfiguration().AdvancedConf.DocuSign_Default_Envelope_Reminder_Enabled.ToString();
            string reminderAfter = VaultApp.CurrentConfiguration().AdvancedConf.DocuSign_Envelope_Reminder_After_days.ToString(); // how many days before we send a reminder
            string reminderFrequency = VaultApp.CurrentConfiguration().AdvancedConf.DocuSign_Envelope_Reminder_Frequency_days.ToString();
            Reminders reminders = new Reminders(reminderAfter, reminderEnabled, reminderFrequency);

            // Create the envelope's email notification class
            envelopeDefinition.Notification = new Notification(expirations, reminders, accountDefaultNotificstions);

            ReturnUrlRequest viewRequest = new ReturnUrlRequest
            {
                ReturnUrl = "https://www.docusign.com/"
            };
            
            // Add the documents to the envelope.
            envelopeDefinition.Documents = new List<Document>();
            foreach (Document doc in documents)
            {
                envelopeDefinition.Documents.Add(doc);
            }

            // Use the EnvelopesApi to create the signature request.
            EnvelopeSummary results = envelopesApi.CreateEnvelope(accountId, envelopeDefinition);
            
            string envelopeId = results.EnvelopeId;
            envId = envelopeId;

            statusChanged = results.StatusDateTime;

            // Create the sender view by using CreateSenderView()
            ViewUrl senderView = envelopesApi.CreateSenderView(accountId, envelopeId, viewRequest);

            // Return docusign website url
            string url = senderView.Url.Replace("send=1", "send=0");
            return url;
        }

        /// <summary>
        /// Collection of DocuSign statuses that indicate that the envelope has been completed with one way or another and any signer can no onger change their response.
        /// </summary>
        public static List<string> CompletedStates()
        {
            return new List<string>() { StatusCompleted, StatusVoided, StatusRemoved, StatusDeclined, StatusDeleted };
        }

        /// <summary>
        /// Returns true when the vault copy needs refreshing. Final envelopes always do, and drafts
        /// never do. A missing status property also forces a refresh. A local created status paired
        /// with a sent or delivered envelope counts as a change. Otherwise a refresh happens only
        /// when a finished signer is newer than the stored latest change. Any exception is logged
        /// and counts as no change.
        /// </summary>
        private bool CheckStatusOrRecipientChanges(ObjectVersionAndProperties objectVersionAndProperties, Envelope envelope, Configuration configuration)
        {
            try
            {
                if (FinalState(envelope.Status))
                    return true;
                if (envelope.Status == StatusCreated)
                    return false;

                if (!objectVersionAndProperties.Vault.ObjectPropertyOperations.GetProperties(objectVersionAndProperties.ObjVer).Exists(configuration.MF_PD_DocuSign_Status))
                    // Error found
                    return true;

                PropertyValue dSStatusProperty = objectVersionAndProperties.Vault.ObjectPropertyOperations.GetProperty(objectVersionAndProperties.ObjVer, configuration.MF_PD_DocuSign_Status);

                if (dSStatusProperty == null || dSStatusProperty.Value.IsNULL() || dSStatusProperty.Value.DisplayValue == "")
                    // Not sure how we could get here but just in case...
                    return true;
                if (dSStatusProperty.Value.DisplayValue == StatusCreated && SentStates(envelope.Status))
                    return true;

                DateTime latestStatusChange = DateTime.Parse(objectVersionAndProperties.Vault.ObjectPropertyOperations.GetProperty(objectVersionAndProperties.ObjVer, configuration.MF_PD_DocuSign_LatestChange).TypedValue.Value.ToString());

                foreach (var child in envelope.Recipients.Signers)
                {
                    // Verify statuses of the latest change
                    if (Completed(child.Status) || Failed(child.Status))
                    {
                        DateTime childStatusChange = DateTime.Parse(child.SignedDateTime).ToUniversalTime();

                        // This whole part is for checking milliseconds so that e.g. 2020-11-05T12:29:10.6745817Z < 2020-11-05T12:29:10.167Z is true
                        if (childStatusChange.AddTicks(-(childStatusChange.Ticks % TimeSpan.TicksPerSecond)) > latestStatusChange)
                            // Newer status exists, we need to return this document
                            return true;
                    }
                }
            }
            catch (Exception e)
            {
                SysUtils.ReportErrorMessageToEventLog($"The signer status check was stopped because the check for {Helper.ObjVerToString(objectVersionAndProperties.ObjVer)} in the vault {VaultApp.PermanentVault.Name} {VaultApp.PermanentVault.GetGUID()} failed. Make sure that the \"Last modified\" timestamp and the signer status properties are correct for the DocuSign documents that are not yet completed.\n",e);
            }
            return false;
        }

        /// <summary>
        /// Applies only to objects outside the DocuSign workflows, such as quick sends. It returns
        /// true when the envelope is final, or when it is sent or delivered while the vault still
        /// shows no status or created.
        /// </summary>
        private bool CheckAdHocChanges(ObjectVersionAndProperties objectVersionAndProperties, Envelope envelope, Configuration configuration, int[] docuSignWorkflows)
        {
            try
            {
                int workflowId = objectVersionAndProperties.Vault.ObjectPropertyOperations.GetWorkflowState(objectVersionAndProperties.ObjVer).Workflow.Value.GetLookupID();
                if (!docuSignWorkflows.Contains(workflowId))
                {
                    if (FinalState(envelope.Status))
                    {
                        return true;
                    }
                    PropertyValue dSStatusProperty = objectVersionAndProperties.Properties.GetProperty(configuration.MF_PD_DocuSign_Status);

                    //Not sure how we could get here but just in case...
                    if (dSStatusProperty == null || dSStatusProperty.Value.IsNULL() || dSStatusProperty.Value.DisplayValue == "" || dSStatusProperty.Value.DisplayValue == StatusCreated)
                    {
                        if (SentStates(envelope.Status))
                        {
                            // Delivered is collapsed to sent, and the caller then stores this
                            // changed status on the envelope object.
                            envelope.Status = StatusSent;
                            return true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                SysUtils.ReportErrorMessageToEventLog($"The signer status check for documents sent with quick send and sign was stopped because the check for {Helper.ObjVerToString(objectVersionAndProperties.ObjVer)} in the vault {VaultApp.PermanentVault.Name} {VaultApp.PermanentVault.GetGUID()} failed. Make sure that the \"Last modified\" timestamp and the signer status properties are correct for the DocuSign documents that are not yet completed.\n", e);
            }
            return false;
        }
        //Used for sorting differences in already fetched envelope ids compared to current query and the amount of status fetched envelopes for removal.
        private static List<string> GetItemsToRemove(List<string> envelopeIdsGroup, List<Envelope> envelopes)
        {
            List<string> itemsToRemove = new List<string>();
            foreach(string envelopeID in envelopeIdsGroup)
            {
                bool envelopeIsOutdated = true;
                foreach (Envelope envelope in envelopes)
                {
                    if(envelope.EnvelopeId == envelopeID)
                    {
                        envelopeIsOutdated = false;
                        break;
                    }
                }
                if(envelopeIsOutdated)
                    itemsToRemove.Add(envelopeID);
            }
            return itemsToRemove;
        }

        /// <summary>
        /// Unlike Retrieve, a failed connection throws here instead of returning null.
        /// </summary>
        public List<AccountSignatureProvider> GetSupportedSignatureProviders()
        {
            String connectionStatus = VaultApp.ConfirmDocuSignApiConnection();
            if (!String.IsNullOrEmpty(connectionStatus))
                throw new InformationalException("The DocuSign API connection couldn't be set up.\n" + connectionStatus);

            DocuSignClient client = GetClient();
            var response = new AccountsApi(client).ListSignatureProviders(VaultApp.GetAccount().AccountId);
            return response.SignatureProviders;
        }

        public static bool Completed(string status) => status == StatusCompleted;
        /// <summary>
        /// Timed-out, declined, deleted and voided envelopes all count as failed, and together with
        /// completed they make up FinalState.
        /// </summary>
        public static bool Failed(string status) => status == StatusDeclined || status == StatusDeleted
            || status == StatusTimedOut || status == StatusVoided;

        public static bool FinalState(string status) => Completed(status) || Failed(status);
        public static bool SentStates(string status) => status == StatusSent || status == StatusDelivered;
    }
}
