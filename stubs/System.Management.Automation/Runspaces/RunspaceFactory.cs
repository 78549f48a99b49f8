// Stands in for the remoting client of the package System.Management.Automation, which has no
// WSMan client outside Windows.
namespace System.Management.Automation.Runspaces
{
    public static class RunspaceFactory
    {
        /// <summary>
        /// A runspace on the remote server, not yet opened.
        /// </summary>
        public static Runspace CreateRunspace(WSManConnectionInfo connectionInfo)
        {
            return new Runspace(connectionInfo);
        }
    }
}
