using DocuSign.eSign.Model;
using MFilesAPI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DocuSignVaultApp
{
    /// <summary>
    /// The vault documents of one send: each file of the given vault objects becomes one DocuSign document, numbered from 1.
    /// </summary>
    public class MFDocuSignDocumentsOutgoing
    {
        private readonly List<ObjectVersionAndProperties> objects;

        public MFDocuSignDocumentsOutgoing(IEnumerable<ObjectVersionAndProperties> objects)
        {
            this.objects = objects.ToList();
        }

        private IEnumerable<(string DocumentId, ObjectVersionAndProperties Object, ObjectFile File)> Files()
        {
            int documentId = 0;
            foreach (ObjectVersionAndProperties vaultObject in objects)
                foreach (ObjectFile file in vaultObject.Vault.ObjectFileOperations.GetFiles(vaultObject.ObjVer))
                    yield return ((++documentId).ToString(), vaultObject, file);
        }

        /// <summary>
        /// One DocuSign document per file.
        /// </summary>
        public List<Document> ToDocuSignDocuments()
        {
            return Files().Select(f => new Document
            {
                DocumentId = f.DocumentId,
                Name = f.File.Title + "." + f.File.Extension,
                FileExtension = f.File.Extension,
                DocumentBase64 = Convert.ToBase64String(f.File.Content)
            }).ToList();
        }

        /// <summary>
        /// The properties of the vault object of each document, by document id.
        /// </summary>
        public Dictionary<string, PropertyValues> GetDocumentTags()
        {
            return Files().ToDictionary(f => f.DocumentId, f => f.Object.Properties);
        }
    }
}
