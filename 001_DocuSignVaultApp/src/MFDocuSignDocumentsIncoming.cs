using DocuSign.eSign.Api;
using DocuSign.eSign.Model;
using System;
using System.Collections.Generic;
using System.IO;

namespace DocuSignVaultApp
{
    /// <summary>
    /// One envelope as DocuSign has it now, with its documents downloaded from DocuSign.
    /// </summary>
    public class MFDocuSignDocumentsIncoming : IDisposable
    {
        public Envelope Envelope { get; private set; }

        /// <summary>
        /// The documents of the envelope: the document name and its content.
        /// </summary>
        public List<KeyValuePair<string, Stream>> Documents { get; } = new List<KeyValuePair<string, Stream>>();

        public MFDocuSignDocumentsIncoming(EnvelopesApi api, Envelope envelope, string accountId, VaultApplication vaultApp)
        {
            Envelope = envelope;
            try
            {
                foreach (EnvelopeDocument document in api.ListDocuments(accountId, envelope.EnvelopeId).EnvelopeDocuments)
                {
                    Documents.Add(new KeyValuePair<string, Stream>(document.Name, api.GetDocument(accountId, envelope.EnvelopeId, document.DocumentId)));
                }
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Closes the document streams.
        /// </summary>
        public void Dispose()
        {
            foreach (KeyValuePair<string, Stream> document in Documents)
                document.Value.Dispose();
        }
    }
}
