using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

// The stand-in server holds port 5985 while the action tests run, and the unreachable server
// needs it free, so no two test classes run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SCVMMSensor.Tests
{
    /// <summary>
    /// Runs the built sensor as the monitoring tool does and reads what it prints.
    /// </summary>
    internal static class Sensor
    {
        public const string User = "-user=monitor@example.com";
        public const string Pass = "-pass=Sensor-Pass-1";

        public static (int ExitCode, string Output) Run(params string[] args)
        {
            // Only standard output is redirected; the sensor prints its whole document there.
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "SCVMMSensor.dll"));
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            using (Process process = Process.Start(start))
            {
                // Reading to the end before WaitForExit keeps the child from blocking on a full
                // output pipe.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        /// <summary>
        /// The texts of every element of the given name, in order.
        /// </summary>
        public static string[] Values(string output, string element)
        {
            // The lazy (.*?) stops at the first closing tag, so repeated elements give one entry
            // each. Singleline lets a text span lines, as the missing-parameter text with \r\n
            // does. Elements that carry attributes are not matched.
            return Regex.Matches(output, string.Format("<{0}>(.*?)</{0}>", element), RegexOptions.Singleline).Select(match => match.Groups[1].Value).ToArray();
        }
    }

    /// <summary>
    /// Starts the stand-in SCVMM server of stubs/scvmm and ends it with its whole process tree.
    /// </summary>
    public sealed class ScvmmServer : IDisposable
    {
        private readonly Process process;

        public ScvmmServer()
        {
            string root = AppContext.BaseDirectory;
            // Walks up from the test output directory until it reaches the folder that holds the
            // stub script. That folder becomes the server's working directory.
            while (!File.Exists(Path.Combine(root, "stubs", "scvmm", "server.ps1")))
            {
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            }
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { WorkingDirectory = root, RedirectStandardOutput = true };
            // Starts PowerShell through dotnet, with the script path given relative to that root.
            foreach (string arg in new[] { "pwsh", "-NoProfile", "-File", Path.Combine("stubs", "scvmm", "server.ps1") })
            {
                start.ArgumentList.Add(arg);
            }
            process = Process.Start(start);
            string line;
            // Blocks until the server prints a line starting with Listening, so no test connects
            // before the server reports it is ready. If the server exits first, ReadLine returns
            // null and the loop ends anyway.
            while ((line = process.StandardOutput.ReadLine()) != null && !line.StartsWith("Listening"))
            {
            }
        }

        public void Dispose()
        {
            // Kill(true) ends the whole tree, the PowerShell child included. Waiting for the exit
            // frees port 5985 before the unreachable-server test needs it.
            process.Kill(true);
            process.WaitForExit();
        }
    }

    /// <summary>
    /// Each action against the stand-in server, and the error documents of a run.
    /// </summary>
    public class SensorTests : IClassFixture<ScvmmServer>
    {
        private const string Host = "-host=localhost";

        [Fact]
        public void ListVMs_ListsEveryVMSortedByHostStatusAndName()
        {
            (int exitCode, string output) = Sensor.Run(Host, Sensor.User, Sensor.Pass, "-act=ListVMs");

            Assert.Equal(0, exitCode);
            Assert.StartsWith("<?xml version=\"1.0\" encoding=\"Windows-1252\" ?>", output);
            // The four VMs come out as db01 and web01, both Running on hv01.example.com, then
            // test01 (PowerOff) and app01 (Saved) on hv02.example.com. This is the order that
            // sorting by host, then status, then name gives.
            Assert.Equal(new[] { "db01", "web01", "test01", "app01" }, Sensor.Values(output, "name"));
            Assert.Equal(new[] { "Running", "Running", "PowerOff", "Saved" }, Sensor.Values(output, "status"));
            Assert.Equal(new[] { "hv01.example.com", "hv01.example.com", "hv02.example.com", "hv02.example.com" }, Sensor.Values(output, "hostname"));
            Assert.Equal("2a7c5d93-1e6f-4b08-9d3a-6f2e8b4c1d75", Sensor.Values(output, "id")[0]);
            Assert.Equal(new[] { "VM", "VM", "VM", "VM" }, Sensor.Values(output, "objecttpye"));
        }

        [Fact]
        public void GetVMData_GivesCpuStatusCodeAndDiskBytes()
        {
            (int exitCode, string output) = Sensor.Run(Host, Sensor.User, Sensor.Pass, "-act=GetVMData", "-id=2a7c5d93-1e6f-4b08-9d3a-6f2e8b4c1d75");

            Assert.Equal(0, exitCode);
            // Four channel values in order: CPU, status code and two byte counts, 1048576 and
            // 524288.
            Assert.Equal(new[] { "48", "0", "1048576", "524288" }, Sensor.Values(output, "value"));
        }

        [Fact]
        public void ListHosts_ListsEveryHost()
        {
            (int exitCode, string output) = Sensor.Run(Host, Sensor.User, Sensor.Pass, "-act=ListHosts");

            Assert.Equal(0, exitCode);
            Assert.Equal(new[] { "5b0c8a52-6f1e-4d7a-9c3b-2e8f4a1d7c60", "9e4d2f17-3a8b-4c05-b6e1-7d0a5c9f2b84" }, Sensor.Values(output, "id"));
            Assert.Equal(new[] { "hv01", "hv02" }, Sensor.Values(output, "name"));
            Assert.Equal(new[] { "OK", "NeedsAttention" }, Sensor.Values(output, "status"));
        }

        [Fact]
        public void GetHostData_GivesTheChannelsAndTheClusterNodeStatusOfAClusteredHostAndAnother()
        {
            (int exitCode, string output) = Sensor.Run(Host, Sensor.User, Sensor.Pass, "-act=GetHostData", "-id=5b0c8a52-6f1e-4d7a-9c3b-2e8f4a1d7c60");

            Assert.Equal(0, exitCode);
            // Nine values per host. Running the action for both ids checks that the channels
            // follow the chosen host and not the first one.
            Assert.Equal(new[] { "37", "8589934592", "25", "9", "0", "1", "1", "2", "2" }, Sensor.Values(output, "value"));

            (exitCode, output) = Sensor.Run(Host, Sensor.User, Sensor.Pass, "-act=GetHostData", "-id=9e4d2f17-3a8b-4c05-b6e1-7d0a5c9f2b84");

            Assert.Equal(new[] { "5", "12884901888", "75", "8", "0", "3", "1", "2", "2" }, Sensor.Values(output, "value"));
        }

        [Fact]
        public void ListVolumes_ListsEveryVolumeWithItsHost()
        {
            (int exitCode, string output) = Sensor.Run(Host, Sensor.User, Sensor.Pass, "-act=ListVolumes");

            Assert.Equal(0, exitCode);
            Assert.Equal(new[] { "hv01.example.com", "hv01.example.com", "hv02.example.com" }, Sensor.Values(output, "host"));
            // Volumes and their hosts line up by position: two volumes on hv01.example.com and one
            // on hv02.example.com.
            Assert.Equal(new[] { "C:\\", "C:\\ClusterStorage\\Volume1", "D:\\" }, Sensor.Values(output, "volume"));
        }

        [Fact]
        public void GetVolumeData_GivesFreeBytesAndTheirShareOfTheCapacity()
        {
            (int exitCode, string output) = Sensor.Run(Host, Sensor.User, Sensor.Pass, "-act=GetVolumeData", "-id=C:\\", "-hostServer=hv01.example.com");

            Assert.Equal(0, exitCode);
            // 26843545600 bytes is 25 × 1073741824, that is 25 GiB free, reported together with 25
            // as its share of the capacity.
            Assert.Equal(new[] { "26843545600", "25" }, Sensor.Values(output, "value"));
        }

        [Fact]
        public void Run_ReachesAHostGivenAsAnIPAddressByItsName()
        {
            (int exitCode, string output) = Sensor.Run("-host=127.0.0.1", Sensor.User, Sensor.Pass, "-act=ListHosts");

            Assert.Equal(0, exitCode);
            Assert.Equal(new[] { "hv01", "hv02" }, Sensor.Values(output, "name"));
        }

        [Fact]
        public void Run_ReportsRefusedCredentialsAndBadArgumentsAsTheErrorDocument()
        {
            (int exitCode, string output) = Sensor.Run(Host, Sensor.User, "-pass=wrong", "-act=ListVMs");

            // Refused credentials exit with 5 and one error element. The stub Runspace throws on
            // any status but 200 with the server's answer as the message, and that answer ends up
            // as the text.
            Assert.Equal(5, exitCode);
            Assert.Equal(new[] { "1" }, Sensor.Values(output, "error"));
            Assert.Equal(new[] { "Access is denied." }, Sensor.Values(output, "text"));

            (exitCode, output) = Sensor.Run("-act=ListVMs");

            Assert.Equal(5, exitCode);
            // With no -host, -user or -pass, the three missing mandatory lines appear together in
            // one text, in the order of the items.
            Assert.Equal(new[] { "Missing mandatory parameter Host (-host=)\r\nMissing mandatory parameter Username (-user=)\r\nMissing mandatory parameter Password (-pass=)\r\n" }, Sensor.Values(output, "text"));

            (exitCode, output) = Sensor.Run(Host, Sensor.User, Sensor.Pass, "-act=ListDisks");

            Assert.Equal(5, exitCode);
            // An unknown action leaves Action unset. Its invalid-value message is therefore
            // followed directly by the missing mandatory line for Action.
            Assert.Equal(new[] { "The value for Parameter Action is invalid. Valid values are: ListVMs | ListHosts | GetVMData | GetHostData | ListVolumes | GetVolumeData"
                + "Missing mandatory parameter Action (-act=)\r\n" }, Sensor.Values(output, "text"));
        }
    }

    /// <summary>
    /// A run while no server listens.
    /// </summary>
    public class UnreachableServerTests
    {
        [Fact]
        public void Run_ReportsAnUnreachableServerAsTheErrorDocument()
        {
            (int exitCode, string output) = Sensor.Run("-host=localhost", Sensor.User, Sensor.Pass, "-act=ListVMs");

            Assert.Equal(5, exitCode);
            Assert.Equal(new[] { "1" }, Sensor.Values(output, "error"));
            // No fixture runs in this class, so nothing listens, and the error names the host and
            // port the sensor tried.
            Assert.Contains("localhost:5985", output);
        }
    }
}
