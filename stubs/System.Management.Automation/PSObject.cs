// Stands in for the remoting client of the package System.Management.Automation, which has no
// WSMan client outside Windows.
namespace System.Management.Automation
{
    /// <summary>
    /// One object of a remote pipeline's output.
    /// </summary>
    public class PSObject
    {
        private readonly object baseObject;

        public PSObject(object obj)
        {
            baseObject = obj;
        }

        /// <summary>
        /// The text of the object it holds.
        /// </summary>
        public override string ToString()
        {
            return baseObject.ToString();
        }
    }
}
