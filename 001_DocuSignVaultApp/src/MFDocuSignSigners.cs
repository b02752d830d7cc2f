using DocuSign.eSign.Model;
using MFilesAPI;
using System.Collections.Generic;
using System.Linq;

namespace DocuSignVaultApp
{
    /// <summary>
    /// A signer of the vault.
    /// </summary>
    public class Signer
    {
        /// <summary>
        /// The id of the signer's vault object.
        /// </summary>
        public int ObjectId { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public int WorkflowInstanceId { get; set; }

        /// <summary>
        /// The signer group: a restricted document goes only to the signers whose group the document's allowed group properties name.
        /// </summary>
        public int GroupId { get; set; }
    }

    /// <summary>
    /// The signers of one send.
    /// </summary>
    public class MFDocuSignSigners
    {
        public List<Signer> Signers { get; private set; }

        public MFDocuSignSigners(IEnumerable<Signer> signers)
        {
            Signers = signers.ToList();
        }

        /// <summary>
        /// Makes the DocuSign signers, numbered from 1, each with a sign-here tab on every document that it gets.
        /// </summary>
        /// <param name="tags">The properties of each document, by document id.</param>
        /// <param name="restrictedDocIDs">The restricted documents: a signer gets one only when its GroupId is in the document's allowed group properties.</param>
        /// <param name="allowedSignerGroupPropertyIDs">The properties that can hold the allowed signer groups.</param>
        /// <param name="identityWorkflowId">The identity-verification workflow, or empty for none.</param>
        public List<DocuSign.eSign.Model.Signer> ToDocuSignSigners(Dictionary<string, PropertyValues> tags, List<string> restrictedDocIDs, List<int> allowedSignerGroupPropertyIDs, string identityWorkflowId)
        {
            List<DocuSign.eSign.Model.Signer> docuSignSigners = new List<DocuSign.eSign.Model.Signer>();
            foreach (Signer signer in Signers)
            {
                List<string> excluded = restrictedDocIDs.Where(id => !tags[id]
                    .Where(p => allowedSignerGroupPropertyIDs.Contains(p.PropertyDef) && !p.Value.IsNULL())
                    .SelectMany(p => p.Value.GetValueAsLookups())
                    .Any(group => group.Item == signer.GroupId)).ToList();

                DocuSign.eSign.Model.Signer docuSignSigner = new DocuSign.eSign.Model.Signer
                {
                    RecipientId = (docuSignSigners.Count + 1).ToString(),
                    Name = signer.Name,
                    Email = signer.Email,
                    CustomFields = new List<string> { signer.ObjectId.ToString(), signer.WorkflowInstanceId.ToString() },
                    Tabs = new Tabs { SignHereTabs = tags.Keys.Except(excluded).Select(id => new SignHere { DocumentId = id, PageNumber = "1", XPosition = "100", YPosition = "100" }).ToList() }
                };
                if (excluded.Any())
                    docuSignSigner.ExcludedDocuments = excluded;
                if (!string.IsNullOrEmpty(identityWorkflowId))
                    docuSignSigner.IdentityVerification = new RecipientIdentityVerification { WorkflowId = identityWorkflowId };

                docuSignSigners.Add(docuSignSigner);
            }
            return docuSignSigners;
        }
    }
}
