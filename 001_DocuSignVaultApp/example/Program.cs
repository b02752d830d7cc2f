/*
 * Loads the configuration from the first argument, or from configuration.json beside the program,
 * and builds a vault holding one text document in workflow 101, state 201. It starts the vault
 * application and sends the document to two signers through MFDocuSign.Upload. It then posts a
 * sign request for each recipient to the server's signing pages. Finally it calls Retrieve with
 * the envelope id mapped to the document and passes each downloaded envelope to
 * VaultApplication.UploadToMFiles, which replaces the files and sets the status and signing
 * record. Retrieve has to run before UploadToMFiles, because it fills the signer results that
 * UploadToMFiles reads.
 */
using AccountSignatureProvider = DocuSign.eSign.Model.AccountSignatureProvider;
using EnvelopeSummary = DocuSign.eSign.Model.EnvelopeSummary;
using DocuSignVaultApp;
using MFilesAPI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;

namespace Example
{
    /// <summary>
    /// Does the host's part: builds a vault with one document, starts the vault application with the sample configuration
    /// (pointed at the DocuSign stand-in server), sends the document for signing, lets both signers sign on the server and brings the result back.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Without an argument, the path resolves against AppContext.BaseDirectory, so the file
            // must sit next to the built program.
            Configuration configuration = Configuration.Load(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "configuration.json"));
            Vault vault = new Vault("Sample vault");
            // Workflow 101 and state 201 are the same ids later passed to Retrieve as the tracked
            // workflow and state.
            PropertyValues properties = new PropertyValues
            {
                new PropertyValue((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefWorkflow, 101),
                new PropertyValue((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefState, 201)
            };
            ObjectVersionAndProperties document = vault.CreateObject(properties, new ObjectFile { Title = "Contract", Extension = "txt", Content = Encoding.UTF8.GetBytes("The contract to sign.") });

            VaultApplication vaultApp = new VaultApplication();
            vaultApp.Start(vault, configuration);
            // MFDocuSign is created over the application after Start, which is also the order the
            // tests use.
            MFDocuSign docuSign = new MFDocuSign(vaultApp);

            MFDocuSignSigners signers = new MFDocuSignSigners(new[]
            {
                new Signer { ObjectId = 11, Name = "Alice Signer", Email = "alice@example.com", WorkflowInstanceId = 1 },
                new Signer { ObjectId = 12, Name = "Bob Signer", Email = "bob@example.com", WorkflowInstanceId = 1 }
            });
            // Both the restricted-document list and the allowed-group list are empty, so no
            // document is excluded and each signer gets a sign-here tab on every document. The
            // first false turns identity verification off, and the last argument only matters for
            // restricted documents.
            EnvelopeSummary summary = docuSign.Upload(new MFDocuSignDocumentsOutgoing(new[] { document }), signers, "Please sign the contract", "The contract is attached.",
                                                      new List<string>(), new List<int>(), false, "archive@example.com", false);
            Console.WriteLine("Envelope id: " + summary.EnvelopeId);
            foreach (AccountSignatureProvider provider in docuSign.GetSupportedSignatureProviders())
                Console.WriteLine("Signature provider: " + provider.SignatureProviderName);

            // Both signers sign in the stand-in server's signing pages.
            string server = configuration.DocuSign_Account_Base_Uri.Replace("/restapi", "");
            // Stripping "/restapi" from the base URI leaves the server root that the signing pages
            // hang off.
            using (HttpClient http = new HttpClient())
            {
                // EnsureSuccessStatusCode throws on a failed signing post, which ends the run
                // before anything is retrieved.
                foreach (string recipientId in new[] { "1", "2" })
                    http.PostAsync($"{server}/signing/{summary.EnvelopeId}/{recipientId}/sign", null).Result.EnsureSuccessStatusCode();
            }

            // Retrieve adds to itemsToFinalize the envelope ids it cannot find. It sets statuses
            // to the rate-limit limit, remaining count and reset time, in that order.
            List<string> itemsToFinalize = new List<string>();
            string[] statuses = null;
            // The envelope id is the key through which each retrieved envelope is matched back to
            // its vault object.
            var envelopes = new Dictionary<string, ObjectVersionAndProperties> { { summary.EnvelopeId, document } };
            foreach (MFDocuSignDocumentsIncoming incoming in docuSign.Retrieve(envelopes, configuration, new[] { 101 }, new[] { 201 }, ref itemsToFinalize, ref statuses))
            {
                // Disposing each result after UploadToMFiles has read its streams closes the
                // downloaded document streams.
                using (incoming)
                    vaultApp.UploadToMFiles(incoming, document, vault, false);
            }
            // Once both signers have signed, this is expected to read "completed". The version
            // comment holds one "name <email> status time reason" line per new signer result.
            Console.WriteLine("DocuSign status: " + document.Properties.GetProperty(configuration.MF_PD_DocuSign_Status).Value.DisplayValue);
            Console.WriteLine("Signing record:\n" + document.Properties.GetProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefVersionComment).Value.DisplayValue);
        }
    }
}
