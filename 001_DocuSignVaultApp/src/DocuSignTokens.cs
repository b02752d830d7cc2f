using System;

namespace DocuSignVaultApp
{
    /// <summary>
    /// The DocuSign access token and the account's base Uri that the API calls use.
    /// </summary>
    public class DocuSignTokens
    {
        public string AccessToken { get; set; }
        public string AccountBaseUri { get; set; }
        public DateTime ExpiresOn { get; set; }

        public bool IsExpired() => DateTime.UtcNow >= ExpiresOn;
    }
}
