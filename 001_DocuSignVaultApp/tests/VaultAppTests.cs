/*
 * Tests MFDocuSign and VaultApplication end to end against an in-process DocuSignServer. xUnit
 * builds a new instance per test, so each test gets its own server and vault, and Dispose stops
 * that server. Start loads configuration.json, points the base URI at the server, applies an
 * optional change, and rebuilds the application and MFDocuSign over the same vault. Tests then
 * check the JSON the server recorded in Envelopes and the properties and files written back to the
 * vault.
 */
using DocuSign.eSign.Client;
using DocuSign.eSign.Model;
using MFilesAPI;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace DocuSignVaultApp.Tests
{
    /// <summary>
    /// The vault application's jobs through VaultApplication and MFDocuSign against the stand-in DocuSign server.
    /// </summary>
    public class VaultAppTests : IDisposable
    {
        /// <summary>
        /// Each test document stores group 5 in this property, and Send passes it as the only
        /// allowed-group property. A restricted document therefore reaches the signer with GroupId
        /// 5 but not the one with GroupId 6.
        /// </summary>
        private const int GroupProperty = 1201;
        private const int VersionComment = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefVersionComment;
        /// <summary>
        /// A fresh server per test instance keeps envelopes from different tests apart.
        /// </summary>
        private readonly DocuSignServer.DocuSignServer server = new DocuSignServer.DocuSignServer();
        private readonly Vault vault = new Vault("Test vault");
        private Configuration configuration;
        private VaultApplication vaultApp;
        private MFDocuSign docuSign;

        public VaultAppTests()
        {
            Start();
        }

        public void Dispose() => server.Dispose();

        /// <summary>
        /// The change runs after the base URI is redirected, so a test can still override the URI
        /// itself, as the closed-port case does.
        /// </summary>
        private void Start(Action<Configuration> change = null)
        {
            configuration = Configuration.Load(Path.Combine(AppContext.BaseDirectory, "configuration.json"));
            configuration.DocuSign_Account_Base_Uri = server.BaseUrl + "/restapi";
            change?.Invoke(configuration);
            vaultApp = new VaultApplication();
            vaultApp.Start(vault, configuration);
            docuSign = new MFDocuSign(vaultApp);
        }

        /// <summary>
        /// With files set to 0, the object is created without files, which is how the
        /// refused-envelope test gets the server to reject a send.
        /// </summary>
        private ObjectVersionAndProperties Document(int files = 1)
        {
            PropertyValues properties = new PropertyValues
            {
                new PropertyValue((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefWorkflow, 101),
                new PropertyValue((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefState, 201),
                new PropertyValue(GroupProperty, new[] { 5 })
            };
            // Files are titled Part1, Part2 and so on with content "Part 1", "Part 2", so the
            // document ids "1" and "2" follow this order.
            return vault.CreateObject(properties, Enumerable.Range(1, files).Select(i => new ObjectFile { Title = "Part" + i, Extension = "txt", Content = Encoding.UTF8.GetBytes("Part " + i) }).ToArray());
        }

        /// <summary>
        /// The default signers share workflow instance 7 and sit in groups 5 and 6, which the
        /// restriction and retrieval assertions rely on.
        /// </summary>
        private EnvelopeSummary Send(ObjectVersionAndProperties document, IEnumerable<Signer> signers = null, List<string> restricted = null, string carbonCopies = "", bool ccSeeRestricted = false, bool verifySignerID = false)
        {
            signers = signers ?? new[]
            {
                new Signer { ObjectId = 11, Name = "Alice", Email = "alice@example.com", WorkflowInstanceId = 7, GroupId = 5 },
                new Signer { ObjectId = 12, Name = "Bob", Email = "bob@example.com", WorkflowInstanceId = 7, GroupId = 6 }
            };
            return docuSign.Upload(new MFDocuSignDocumentsOutgoing(new[] { document }), new MFDocuSignSigners(signers), "Please sign", "The documents",
                                   restricted ?? new List<string>(), new List<int> { GroupProperty }, verifySignerID, carbonCopies, ccSeeRestricted);
        }

        /// <summary>
        /// Statuses is reset to null before each call so a test never reads the array from an
        /// earlier pass.
        /// </summary>
        private List<MFDocuSignDocumentsIncoming> Retrieve(Dictionary<string, ObjectVersionAndProperties> envelopes, List<string> itemsToFinalize, out string[] statuses)
        {
            statuses = null;
            return docuSign.Retrieve(envelopes, configuration, new[] { 101 }, new[] { 201 }, ref itemsToFinalize, ref statuses);
        }

        /// <summary>
        /// Each result is disposed right after its files are copied into the vault.
        /// </summary>
        private void BringIn(List<MFDocuSignDocumentsIncoming> results, ObjectVersionAndProperties document)
        {
            foreach (MFDocuSignDocumentsIncoming incoming in results)
                using (incoming)
                    vaultApp.UploadToMFiles(incoming, document, vault, false);
        }

        private static string Property(ObjectVersionAndProperties document, int propertyDef) => document.Properties.GetProperty(propertyDef).Value.DisplayValue;

        [Fact]
        public void UploadSendsDocumentsSignersAndCarbonCopies()
        {
            // With the warning period equal to the expiry period, the envelope's expireWarn is
            // expected to be sent as "0".
            Start(c => c.AdvancedConf.DocuSign_Envelope_Expire_Warning_days = c.AdvancedConf.DocuSign_Envelope_Expire_After_days);
            ObjectVersionAndProperties document = Document(files: 2);

            // Document 2 is restricted. The first signer (group 5) keeps it, and the second (group
            // 6) is excluded and gets a tab only on document 1. The carbon-copy string, split on
            // ";" with the newline and space trimmed, yields two copies numbered after the
            // signers, as 3 and 4.
            EnvelopeSummary summary = Send(document, restricted: new List<string> { "2" }, carbonCopies: "one@example.com;\n two@example.com");

            JObject envelope = server.Envelopes[summary.EnvelopeId];
            Assert.Equal("sent", summary.Status);
            Assert.Equal(new[] { "Part1.txt", "Part2.txt" }, envelope["documents"].Select(d => (string)d["name"]));
            JToken[] signers = envelope["recipients"]["signers"].ToArray();
            Assert.Equal(new[] { "1", "2" }, signers.Select(s => (string)s["recipientId"]));
            // Custom fields carry the signer's ObjectId (11), then its WorkflowInstanceId (7).
            Assert.Equal(new[] { "11", "7" }, signers[0]["customFields"].Values<string>());
            Assert.Null(signers[0]["excludedDocuments"]);
            Assert.Equal(new[] { "2" }, signers[1]["excludedDocuments"].Values<string>());
            Assert.Equal(new[] { "1" }, signers[1]["tabs"]["signHereTabs"].Select(t => (string)t["documentId"]));
            JToken[] copies = envelope["recipients"]["carbonCopies"].ToArray();
            Assert.Equal(new[] { "3", "4" }, copies.Select(c => (string)c["recipientId"]));
            // Without ccSeeRestricted, every carbon copy is excluded from the restricted
            // documents.
            Assert.All(copies, c => Assert.Equal(new[] { "2" }, c["excludedDocuments"].Values<string>()));
            Assert.Equal("0", (string)envelope["notification"]["expirations"]["expireWarn"]);

            // With ccSeeRestricted set, the carbon copy gets no exclusion list at all.
            summary = Send(document, restricted: new List<string> { "2" }, carbonCopies: "one@example.com", ccSeeRestricted: true);
            Assert.Null(server.Envelopes[summary.EnvelopeId]["recipients"]["carbonCopies"][0]["excludedDocuments"]);
        }

        [Fact]
        public void IdentityVerificationUsesTheAccountsWorkflow()
        {
            EnvelopeSummary summary = Send(Document(), verifySignerID: true);
            // With verification on, every signer carries the same identity workflow id taken from
            // the account.
            Assert.All(server.Envelopes[summary.EnvelopeId]["recipients"]["signers"], s => Assert.Equal("c368e411-1592-4001-a3df-dca94ac539ae", (string)s["identityVerification"]["workflowId"]));

            // When the account id is 10002, the verified send throws ArgumentException.
            Start(c => c.DocuSign_Account_Id = "10002");
            Assert.Throws<ArgumentException>(() => Send(Document(), verifySignerID: true));
        }

        [Fact]
        public void ListsTheAccountsSignatureProviders()
        {
            // The providers are listed in the order the account returns them.
            Assert.Equal(new[] { MFDocuSign.DsElectronicProviderName, MFDocuSign.EuAdvancedProviderName }, docuSign.GetSupportedSignatureProviders().Select(p => p.SignatureProviderName));
        }

        [Fact]
        public void ClassifiesStatuses()
        {
            Assert.True(MFDocuSign.Completed("completed"));
            // Status matching is case-sensitive: "Completed" is not a completed status.
            Assert.False(MFDocuSign.Completed("Completed"));
            Assert.All(new[] { "declined", "deleted", "timedout", "voided" }, s => Assert.True(MFDocuSign.Failed(s) && MFDocuSign.FinalState(s)));
            Assert.False(MFDocuSign.Failed("completed"));
            Assert.True(MFDocuSign.FinalState("completed"));
            Assert.False(MFDocuSign.FinalState("sent"));
            Assert.True(MFDocuSign.SentStates("sent") && MFDocuSign.SentStates("delivered"));
            Assert.False(MFDocuSign.SentStates("created"));
            // CompletedStates returns exactly these five, in this order, including "removed",
            // which none of the other checks here test.
            Assert.Equal(new[] { "completed", "voided", "removed", "declined", "deleted" }, MFDocuSign.CompletedStates());
        }

        [Fact]
        public void UploadWithoutSignersThrows()
        {
            // A send with no signers throws before any envelope reaches the server.
            Assert.Throws<InformationalException>(() => Send(Document(), signers: new Signer[0]));
            Assert.Empty(server.Envelopes);
        }

        [Fact]
        public void AFailedConnectionThrowsInformationalException()
        {
            // An expired token makes both the send and the provider listing throw
            // InformationalException.
            Start(c => c.DocuSign_Access_Token_Expires = DateTime.UtcNow.AddMinutes(-1));
            Assert.Throws<InformationalException>(() => Send(Document()));
            Assert.Throws<InformationalException>(() => docuSign.GetSupportedSignatureProviders());

            // Starting and disposing a server yields a port that is no longer listening, so
            // connections to it fail.
            int closedPort;
            using (DocuSignServer.DocuSignServer stopped = new DocuSignServer.DocuSignServer())
                closedPort = stopped.Port;
            Start(c => c.DocuSign_Account_Base_Uri = $"http://127.0.0.1:{closedPort}/restapi");
            Assert.Throws<InformationalException>(() => Send(Document()));
            Assert.Throws<InformationalException>(() => docuSign.GetSupportedSignatureProviders());
        }

        [Fact]
        public void ARefusedEnvelopeGivesNullOrIsRethrown()
        {
            // The server refuses an envelope without documents, and by default Upload returns
            // null.
            ObjectVersionAndProperties noFiles = Document(files: 0);
            Assert.Null(Send(noFiles));

            Start(c => c.AdvancedConf.Prevent_Check_In_After_Envelope_Creation_Failure = true);
            // With Prevent_Check_In_After_Envelope_Creation_Failure set, the refusal surfaces as
            // the client's ApiException instead.
            Assert.Throws<ApiException>(() => Send(noFiles));
        }

        [Fact]
        public void RetrieveBringsInEachSignersResultOnce()
        {
            ObjectVersionAndProperties document = Document();
            string envelopeId = Send(document).EnvelopeId;
            // The unknown id lets one pass check both paths: found envelopes are returned, and
            // missing ones go into itemsToFinalize.
            var envelopes = new Dictionary<string, ObjectVersionAndProperties> { { envelopeId, document }, { "unknown-envelope", Document() } };
            server.SignerAction(envelopeId, "1", "sign");
            List<string> itemsToFinalize = new List<string>();

            List<MFDocuSignDocumentsIncoming> results = Retrieve(envelopes, itemsToFinalize, out string[] statuses);

            Assert.Equal(new[] { "unknown-envelope" }, itemsToFinalize);
            // The server reports a limit of 1000. Remaining falls below that after the pass's
            // queries, and reset is a Unix time in the future.
            Assert.Equal("1000", statuses[0]);
            Assert.True(int.Parse(statuses[1]) < 1000);
            Assert.True(long.Parse(statuses[2]) > DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            Assert.Equal(envelopeId, Assert.Single(results).Envelope.EnvelopeId);
            // Results are keyed by object id, then workflow instance 7. Only the first signer has
            // signed, so there is one entry.
            Assert.Equal("Alice", Assert.Single(vaultApp.allNewSignersSignedObjectsInfo[document.ObjVer.ID][7]).Name);
            BringIn(results, document);
            // The envelope is still "sent" while one signer is pending, and the downloaded file
            // carries the same text back.
            Assert.Equal("sent", Property(document, configuration.MF_PD_DocuSign_Status));
            Assert.StartsWith("Alice <alice@example.com> completed", Property(document, VersionComment));
            Assert.Equal("Part 1", Encoding.UTF8.GetString(vault.ObjectFileOperations.GetFiles(document.ObjVer)[0].Content));

            // A second pass with no new change returns nothing, so a signer's result is brought in
            // only once.
            Assert.Empty(Retrieve(envelopes, itemsToFinalize, out statuses));

            // The vault keeps the latest change at second precision: the next signer signs a second later.
            System.Threading.Thread.Sleep(1000);
            server.SignerAction(envelopeId, "2", "sign");
            // After the second signer signs, the record starts with that signer, so only the new
            // result is written.
            BringIn(Retrieve(envelopes, itemsToFinalize, out statuses), document);
            Assert.Equal("completed", Property(document, configuration.MF_PD_DocuSign_Status));
            Assert.StartsWith("Bob <bob@example.com> completed", Property(document, VersionComment));
        }

        [Fact]
        public void ADeclinedSignerCountsAsChangedWithItsReason()
        {
            ObjectVersionAndProperties document = Document();
            string envelopeId = Send(document).EnvelopeId;
            // Declining counts as a change even though nothing was signed, and the envelope's
            // status becomes "declined".
            server.SignerAction(envelopeId, "2", "decline", "Wrong amount");

            BringIn(Retrieve(new Dictionary<string, ObjectVersionAndProperties> { { envelopeId, document } }, new List<string>(), out _), document);

            VaultApplication.SignedObjectInfo declined = Assert.Single(vaultApp.allNewSignersSignedObjectsInfo[document.ObjVer.ID][7]);
            // The reason is stored with surrounding quotes.
            Assert.Equal(("Bob", "declined", "\"Wrong amount\""), (declined.Name, declined.Status, declined.Reason));
            Assert.Equal("declined", Property(document, configuration.MF_PD_DocuSign_Status));
            Assert.EndsWith("\"Wrong amount\"", Property(document, VersionComment));
        }

        [Fact]
        public void QueryLimitingEndsThePassEarly()
        {
            // A threshold of 1001 is above the 1000 the server allows, so remaining queries are
            // always below it and fetching stops.
            Start(c =>
            {
                c.AdvancedConf.DocuSign_Use_DocuSign_Query_Limiting = true;
                c.AdvancedConf.DocuSign_Query_Limit = 1001;
            });
            ObjectVersionAndProperties document = Document();
            string envelopeId = Send(document).EnvelopeId;
            server.SignerAction(envelopeId, "1", "sign");

            // The pass ends early and returns nothing, yet statuses is still filled from the
            // server's headers.
            Assert.Empty(Retrieve(new Dictionary<string, ObjectVersionAndProperties> { { envelopeId, document } }, new List<string>(), out string[] statuses));
            Assert.Equal("1000", statuses[0]);
        }

        [Fact]
        public void CancellingSigningVoidsTheVaultObject()
        {
            ObjectVersionAndProperties document = Document();
            string envelopeId = Send(document).EnvelopeId;

            // Voiding marks the envelope voided on the server and in the vault. The record holds
            // only the cancellation line, since nobody signed.
            docuSign.voidSigningProcess(envelopeId, "Not needed", document, vault);

            Assert.Equal("voided", (string)server.Envelopes[envelopeId]["status"]);
            Assert.Equal("voided", Property(document, configuration.MF_PD_DocuSign_Status));
            Assert.Equal("Signing cancelled: Not needed", Property(document, VersionComment));

            envelopeId = Send(document).EnvelopeId;
            server.SignerAction(envelopeId, "1", "sign");
            server.SignerAction(envelopeId, "2", "sign");
            // Once both signers have signed, voiding the completed envelope throws
            // InformationalException.
            Assert.Throws<InformationalException>(() => docuSign.voidSigningProcess(envelopeId, "Too late", document, vault));
        }

        [Fact]
        public void CreateEnvelopeMakesADraftWithItsSenderView()
        {
            List<Document> documents = new MFDocuSignDocumentsOutgoing(new[] { Document() }).ToDocuSignDocuments();
            string envelopeId = null, statusChanged = null;

            // CreateEnvelope leaves the envelope in "created" and returns a sender-view URL
            // containing send=0. The ref arguments receive the new envelope id and the server's
            // status-change time.
            string url = docuSign.CreateEnvelope(documents, "10001", "Subject", "Message", ref envelopeId, ref statusChanged);

            Assert.Contains("send=0", url);
            Assert.Equal("created", (string)server.Envelopes[envelopeId]["status"]);
            Assert.Equal((string)server.Envelopes[envelopeId]["statusChangedDateTime"], statusChanged);
        }
    }
}
