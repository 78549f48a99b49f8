// Stands in for the remoting client of the package System.Management.Automation, which has no
// WSMan client outside Windows.
using System.Net;
using System.Security;

namespace System.Management.Automation
{
    /// <summary>
    /// The account that the remoting client sends with each request.
    /// </summary>
    public sealed class PSCredential
    {
        public PSCredential(string userName, SecureString password)
        {
            UserName = userName;
            Password = password;
        }

        internal string UserName { get; }

        internal SecureString Password { get; }

        /// <summary>
        /// The text of the password, which Basic authentication sends.
        /// </summary>
        internal string PasswordText
        {
            get { return new NetworkCredential(string.Empty, Password).Password; }
        }
    }
}
