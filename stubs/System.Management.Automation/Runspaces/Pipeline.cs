// Stands in for the remoting client of the package System.Management.Automation, which has no
// WSMan client outside Windows.
using System.Collections.ObjectModel;

namespace System.Management.Automation.Runspaces
{
    /// <summary>
    /// One command of a pipeline: a script, or the name of a command.
    /// </summary>
    public sealed class Command
    {
        public Command(string text, bool isScript)
        {
            Text = text;
            IsScript = isScript;
        }

        public string Text { get; }

        public bool IsScript { get; }
    }

    /// <summary>
    /// The commands of a pipeline, in the order they run.
    /// </summary>
    public sealed class CommandCollection : Collection<Command>
    {
        public void AddScript(string scriptContents)
        {
            Add(new Command(scriptContents, true));
        }

        public void Add(string command)
        {
            Add(new Command(command, false));
        }
    }

    /// <summary>
    /// A pipeline that runs on the remote server of its runspace.
    /// </summary>
    public class Pipeline
    {
        private readonly Runspace runspace;

        internal Pipeline(Runspace runspace)
        {
            this.runspace = runspace;
            Commands = new CommandCollection();
        }

        public CommandCollection Commands { get; }

        public Collection<PSObject> Invoke()
        {
            return runspace.Send(Commands);
        }
    }
}
