// Stand-in for the DocuSignClient class of later DocuSign.eSign.dll versions: the served 4.5.2 names
// the same client ApiClient. Each client keeps its own Configuration, so its headers stay its own.
namespace DocuSign.eSign.Client
{
    public class DocuSignClient : ApiClient
    {
        public DocuSignClient(string basePath) : base(basePath)
        {
            Configuration = new Configuration(this);
        }

        public static implicit operator Configuration(DocuSignClient client) => client.Configuration;
    }
}
