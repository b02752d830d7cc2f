using System;

namespace DocuSignVaultApp
{
    /// <summary>
    /// An error whose message is meant for the user.
    /// </summary>
    public class InformationalException : Exception
    {
        public InformationalException(string message) : base(message)
        {
        }
    }
}
