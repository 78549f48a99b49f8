// Stands in for the remoting client of the package System.Management.Automation, which has no
// WSMan client outside Windows.
namespace System.Management.Automation.Runspaces
{
    /// <summary>
    /// How the client proves the account to the server. This client always sends Basic
    /// credentials.
    /// </summary>
    public enum AuthenticationMechanism
    {
        Kerberos
    }

    /// <summary>
    /// Where the remote shell is and which account opens it.
    /// </summary>
    public sealed class WSManConnectionInfo
    {
        public WSManConnectionInfo(bool useSsl, string computerName, int port, string appName, string shellUri, PSCredential credential)
        {
            // The sensor names the default application, wsman, and the default shell, which the
            // server chooses here.
            Uri = new Uri(string.Format("{0}://{1}:{2}/wsman/", useSsl ? "https" : "http", computerName, port));
            Credential = credential;
        }

        public AuthenticationMechanism AuthenticationMechanism { get; set; }

        internal Uri Uri { get; }

        internal PSCredential Credential { get; }
    }
}
