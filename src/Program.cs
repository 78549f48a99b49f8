/*
 * Command-line sensor that queries a Virtual Machine Manager server over remote PowerShell and
 * prints the results as <prtg> XML on standard output. Main registers the configuration items,
 * parses the "-name=value" arguments through the Config singleton, opens a Kerberos WSMan runspace
 * to the configured host and dispatches on the chosen Action to one of six query methods. Each
 * query method sends a script through runRequest, which loads the VMM cmdlets, connects to the
 * server on the remote machine and returns the text output split into lines. The methods pick
 * fields out of those lines by fixed position and map status names to numeric codes. Failures end
 * in PrintError, which writes an error document and terminates the process with exit code 5.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Linq;
using System.Net;
using System.Security;
using SCVMMSensor.Config;

namespace SCVMMSensor
{
    class Program
    {
        /// <summary>
        /// The member names are the exact values accepted for -act, because ConfigItemEnum matches
        /// them by name, so renaming a member changes the command line.
        /// </summary>
        public enum Action { ListVMs, ListHosts, GetVMData, GetHostData, ListVolumes, GetVolumeData };

        /// <summary>
        /// Items must be added before parseArguments, because parsing only recognizes parameters
        /// already in Config.Instance.Items; the names given here are the keys later read through
        /// the case-insensitive indexer.
        /// </summary>
        static void Main(string[] args)
        {
            // Declared outside the try so the finally block can close a runspace that was opened
            // before a failure.
            Runspace runspace = null;
            try
            {
                // Konfiguration für Kommunikation mit SCVMM Server
                Config.Config.Instance.Items.Add(new ConfigItem("Host", "host", "The host address of the scvmm server", true));
                Config.Config.Instance.Items.Add(new ConfigItem("Username", "user", "Username incl Domain", true));
                Config.Config.Instance.Items.Add(new ConfigItem("Password", "pass", "Password", true));

                // Konfiguration für die Sensorenparameter
                Config.Config.Instance.Items.Add(new ConfigItemEnum<Action>("Action", "act", "The command to perform", true));
                // ID and HostServer are optional, so an action that uses them can run with a null
                // value, which quoteArgument turns into the empty literal ''.
                Config.Config.Instance.Items.Add(new ConfigItem("ID", "id", "The ID if the VM or Host, that is to be used", false));
                Config.Config.Instance.Items.Add(new ConfigItem("HostServer", "hostServer", "The Host that is to be used", false));

                string errorText;

                // Lese die Konfigurationsparameter ein
                if (!Config.Config.Instance.parseArguments(args, out errorText))
                {
                    // On any parse or integrity error the combined message is reported and the
                    // process ends before any connection is attempted.
                    PrintError(errorText);
                    return;
                }

                // Username and Password are mandatory, so after a successful parseArguments both
                // hold strings; the password is copied into a SecureString because PSCredential
                // takes one.
                PSCredential credentials = new PSCredential((string)Config.Config.Instance["Username"], createPassword((string)Config.Config.Instance["Password"]));

                //convert ip to fqdn
                IPAddress ip;
                // When Host is a literal IP address it is reverse-resolved through DNS and the
                // host name is written back into the configuration, so the connection below
                // targets a name; any other value is used unchanged.
                if (IPAddress.TryParse((string)Config.Config.Instance["Host"], out ip))
                    Config.Config.Instance["Host"] = Dns.GetHostEntry(ip).HostName;


                //Create WSMan Connection Info
                WSManConnectionInfo WSConnInfo = new WSManConnectionInfo(false, (string)Config.Config.Instance["Host"], 5985, "", "http://schemas.microsoft.com/powershell/Microsoft.PowerShell", credentials);
                // The connection uses plain HTTP on port 5985 with the default PowerShell
                // endpoint, authenticating the given credentials with Kerberos.
                WSConnInfo.AuthenticationMechanism = AuthenticationMechanism.Kerberos;

                // Creating Runspace from WSMan Connection Info
                runspace = RunspaceFactory.CreateRunspace(WSConnInfo);
                // The runspace must be open before any query method creates a pipeline on it.
                runspace.Open();
                // The indexer returns the enum value stored by ConfigItemEnum.Parse, so the cast
                // unboxes the parsed Action member.
                switch ((Action)Config.Config.Instance["Action"])
                {
                    /*
                     * Listet alle VMs, gruppiert nach dem Host, auf dem sie ausgeführt werden.
                     * Folgende Informationen werden zurückgegeben:
                     *  - Id:       Der Hyper-V Id der VM
                     *  - Name:     Der Name der VM
                     *  - Status:   Der Status der VM
                     *  - Host:     Der Host auf dem es ausgeführt wird
                     *  - ObjektType: Der Objekt Type der VM
                     */
                    case Action.ListVMs:
                        getVMList(runspace);
                        break;

                    /*
                     * Listet die Daten der gegeben VM auf. Für die Abfrage der Daten für die VM 
                     * müssen der "ID" Parameter angegeben werden.
                     * Folgende Informationen werden zurückgegeben:
                     *  - Status:       Der Status der VM
                     *  - CpuUtilation: Die aktuelle Prozessorauslastung
                     *  - DiskRead:     Die Anzahl der Gelesenen Bytes in der letzen Sekunde
                     *  - DiskWrite:    Die Anzahl der Geschriebenen Bytes in der letzen Sekunde
                     */
                    case Action.GetVMData:
                        getVMData(runspace);
                        break;

                    /*
                     * Listet alle Hosts auf. Folgende Informationen werden zurückgegeben:
                     *  - Id:       Der Hyper-V ID
                     *  - Name:     Der Name des Hosts
                     *  - Status:   Der aktuelle Status
                     */
                    case Action.ListHosts:
                        getHostList(runspace);
                        break;

                    /*
                     * Listet die Daten des gegeben Hosts auf. Für die Abfrage der Daten für den Host 
                     * müssen der "ID" Parameter angegeben werden.
                     * Folgende Informationen werden zurückgegeben:
                     *  - Status:           Overall Hyper-V Node State
                     *  - ComunicationState:Hyper-V Node State into Reachable or Not Reachable
                     *  - CpuUtilization:   Aktuelle Prozessor Auslastung
                     *  - TotalMemory:      Aktueller Speicher Auslastung
                     *  - AvailableMemory:  Aktueller freier Speicher
                     *  - CNStatus:         Cluster Node State
                     *  - VMMAgentStatus:   VMM Server State
                     *  - ComputerStatus:   Computer State
                     *  - HostCluster       Cluster of the Node
                     */
                    case Action.GetHostData:
                        getHostData(runspace);
                        break;



                    /*
                     * Listet alle Hosts, sowie deren Volumes/Partitions auf.
                     * Folgende Informationen werden zurückgegeben:
                     *  - host:   Der FQDN des Hosts
                     *  - volume: Das Volume/Partition
                     */
                    case Action.ListVolumes:
                        getVolumeList(runspace);
                        break;

                    /*
                     * Listet die Daten für das gegebene Volume auf. Für die Abfrage der Daten für den Host 
                     * müssen der "ID" Parameter angegeben werden.
                     */
                    case Action.GetVolumeData:
                        // ID is passed as the volume argument and HostServer as the -VMHost
                        // argument of Get-VMHostVolume.
                        getVolumeData(runspace);
                        break;
                }
            }
            catch (ArgumentException ex) when (!(ex is ArgumentOutOfRangeException))
            {
                // An ArgumentOutOfRangeException raised while reading results is reported with its
                // own message by the generic catch.
                PrintError("Could not find matching Hostname");
            }
            catch (Exception ex)
            {
                PrintError(ex.Message);
            }
            finally
            {
                // runspace is still null when the failure came before CreateRunspace, for example
                // during DNS resolution.
                if (runspace != null)
                {
                    runspace.Close();
                }
            }
        }


        /// <summary>
        /// Lists all VMs as &lt;item&gt; elements, taking each field by fixed line position from
        /// Format-List text.
        /// </summary>
        private static void getVMList(Runspace runspace)
        {
            // Format-List prints each VM as five "Name : Value" lines followed by a blank line,
            // which the stride of 6 below relies on; Sort-Object keeps the VMs of one host
            // together.
            string[] data = runRequest("Get-VM | Sort-Object HostName, Status, Name | fl ID, Name, Status, HostName, ObjectType", runspace);

            Console.WriteLine("<?xml version=\"1.0\" encoding=\"Windows-1252\" ?>");
            Console.WriteLine("<prtg>");
            // Record i is read from data[6i+2] to data[6i+6], and subtracting 5 accounts for the
            // blank entries around the block. Example: 19 entries give (19 - 5) / 6 = 2 records,
            // read from indexes 2-6 and 8-12.
            for (int i = 0; i < ((data.Count() - 5) / 6); i++)
            {

                Console.WriteLine("  <item>");
                // IndexOf(':') + 2 skips the first colon and the single space after it, so "Name :
                // vm01" yields "vm01"; later colons inside the value are kept.
                Console.WriteLine("    <id>{0}</id>", data[6 * i + 2].Substring(data[6 * i + 2].IndexOf(':') + 2));
                Console.WriteLine("    <name>{0}</name>", data[6 * i + 3].Substring(data[6 * i + 3].IndexOf(':') + 2));
                Console.WriteLine("    <status>{0}</status>", data[6 * i + 4].Substring(data[6 * i + 4].IndexOf(':') + 2));
                Console.WriteLine("    <hostname>{0}</hostname>", data[6 * i + 5].Substring(data[6 * i + 5].IndexOf(':') + 2));
                Console.WriteLine("    <objecttpye>{0}</objecttpye>", data[6 * i + 6].Substring(data[6 * i + 6].IndexOf(':') + 2));

                Console.WriteLine("  </item>");
            }

            Console.WriteLine("</prtg>");
        }
        /// <summary>
        /// Prints four channels for the VM named by ID: CPU utilization, a numeric status code, and
        /// the disk read and write counters.
        /// </summary>
        private static void getVMData(Runspace runspace)
        {
            // With one VM in the result, data[2] to data[5] hold Status, PerfCPUUtilization,
            // PerfDiskBytesRead and PerfDiskBytesWrite in that order.
            string[] data = runRequest(string.Format("Get-VM -ID {0} | fl Status, PerfCPUUtilization, PerfDiskBytesRead, PerfDiskBytesWrite", quoteArgument(Config.Config.Instance["id"])), runspace);

            int status;
            // The status name is matched exactly and case-sensitively to a fixed code for channel
            // 1.
            switch (data[2].Substring(data[2].IndexOf(':') + 2))
            {
                case "Running":
                    status = 0;
                    break;
                case "PowerOff":
                    status = 1;
                    break;
                case "PoweringOff":
                    status = 2;
                    break;
                case "Saved":
                    status = 3;
                    break;
                case "Saving":
                    status = 4;
                    break;
                case "Restoring":
                    status = 5;
                    break;
                case "Paused":
                    status = 6;
                    break;
                case "DiscardSavedState":
                    status = 10;
                    break;
                case "Starting":
                    status = 11;
                    break;
                case "MergingDrives":
                    status = 12;
                    break;
                case "Deleting":
                    status = 13;
                    break;
                case "DiscardingDrives":
                    status = 80;
                    break;
                case "Pausing":
                    status = 81;
                    break;
                case "UnderCreation":
                    status = 100;
                    break;
                case "CreationFailed":
                    status = 101;
                    break;
                case "Stored":
                    status = 102;
                    break;
                case "UnderTemplateCreation":
                    status = 103;
                    break;
                case "TemplateCreationFailed":
                    status = 104;
                    break;
                case "CustomizationFailed":
                    status = 105;
                    break;
                case "UnderUpdate":
                    status = 106;
                    break;
                case "UpdateFailed":
                    status = 107;
                    break;
                case "UnderMigration":
                    status = 200;
                    break;
                case "MigrationFailed":
                    status = 201;
                    break;
                case "CreatingCheckpoint":
                    status = 210;
                    break;
                case "DeletingCheckpoint":
                    status = 211;
                    break;
                case "RecoveringCheckpoint":
                    status = 212;
                    break;
                case "CheckpointFailed":
                    status = 213;
                    break;
                case "InitializingCheckpointOperation":
                    status = 214;
                    break;
                case "FinishingCheckpointOperation":
                    status = 215;
                    break;
                case "Missing":
                    status = 220;
                    break;
                case "HostNotResponding":
                    status = 221;
                    break;
                case "Unsupported":
                    status = 222;
                    break;
                case "IncompleteVMConfig":
                    status = 223;
                    break;
                case "UnsupportedSharedFiles":
                    status = 224;
                    break;
                case "UnsupportedCluster":
                    status = 225;
                    break;
                case "P2VCreationFailed":
                    status = 240;
                    break;
                case "V2VCreationFailed":
                    status = 250;
                    break;
                default:
                    // Unlisted status names, including an empty value, are reported as -1 instead
                    // of failing.
                    status = -1;
                    break;
            }

            Console.WriteLine("<prtg>");
            Console.WriteLine("  <result>");
            Console.WriteLine("    <channelid>0</channelid>");
            // Channel 0 is the CPU utilization from data[3], passed through as text without
            // parsing.
            Console.WriteLine("    <value>{0}</value>", data[3].Substring(data[3].IndexOf(':') + 2));
            Console.WriteLine("  </result>");
            Console.WriteLine("  <result>");
            Console.WriteLine("    <channelid>1</channelid>");
            Console.WriteLine("    <value>{0}</value>", status);
            Console.WriteLine("  </result>");
            Console.WriteLine("  <result>");
            Console.WriteLine("    <channelid>2</channelid>");
            Console.WriteLine("    <value>{0}</value>", data[4].Substring(data[4].IndexOf(':') + 2));
            Console.WriteLine("  </result>");
            Console.WriteLine("  <result>");
            Console.WriteLine("    <channelid>3</channelid>");
            Console.WriteLine("    <value>{0}</value>", data[5].Substring(data[5].IndexOf(':') + 2));
            Console.WriteLine("  </result>");
            Console.WriteLine("  <text>OK</text>");
            Console.WriteLine("</prtg>");
        }

        /// <summary>
        /// Lists all hosts as &lt;item&gt; elements with ID, name and overall state.
        /// </summary>
        private static void getHostList(Runspace runspace)
        {
            string[] data = runRequest("Get-VMHost | fl ID, Name, OverallState", runspace);

            Console.WriteLine("<prtg>");
            // Three properties plus a blank separator give a stride of 4 starting at index 2.
            // Example: 13 entries give (13 - 5) / 4 = 2 hosts, at indexes 2-4 and 6-8.
            for (int i = 0; i < ((data.Count() - 5) / 4); i++)
            {

                Console.WriteLine("  <item>");
                Console.WriteLine("    <id>{0}</id>", data[4 * i + 2].Substring(data[4 * i + 2].IndexOf(':') + 2));
                Console.WriteLine("    <name>{0}</name>", data[4 * i + 3].Substring(data[4 * i + 3].IndexOf(':') + 2));
                Console.WriteLine("    <status>{0}</status>", data[4 * i + 4].Substring(data[4 * i + 4].IndexOf(':') + 2));
                Console.WriteLine("  </item>");
            }

            Console.WriteLine("</prtg>");
        }

        /// <summary>
        /// Prints nine channels for the host named by ID: CPU, available memory in bytes and in
        /// percent, five state codes and the number of VMs on the host.
        /// </summary>
        private static void getHostData(Runspace runspace)
        {
            // The script increments $i once per VM returned by Get-VM for the host, then emits the
            // Format-List block followed by $i; the doubled braces are string.Format escapes for
            // the literal script block. In the split text the nine properties sit at data[2] to
            // data[10] and the count at data[14].
            string[] data = runRequest(string.Format("$hostl = Get-VMHost -ID {0}; $i = 0;Get-VM -VMHost $hostl | foreach-object {{$i++}};$output = $hostl | fl OverallState, CommunicationState, CpuUtilization, TotalMemory, AvailableMemory, ClusterNodeStatus, VirtualServerState, ComputerState, HostCluster; $output, $i", quoteArgument(Config.Config.Instance["id"])), runspace);
            // long.Parse throws FormatException on a non-numeric TotalMemory, which Main reports
            // through its generic catch.
            long totalMemory = long.Parse(data[5].Substring(data[5].IndexOf(':') + 2));
            // AvailableMemory is multiplied by 1024 * 1024 before use, so 2048 becomes
            // 2,147,483,648; the byte channel and the percentage both use the scaled value.
            long availMemory = long.Parse(data[6].Substring(data[6].IndexOf(':') + 2)) * 1024 * 1024;


            int statusCode;
            // OverallState becomes channel 3; names not listed give -1.
            switch (data[2].Substring(data[2].IndexOf(':') + 2))
            {
                case "Adding":
                    statusCode = 1;
                    break;
                case "NotResponding":
                    statusCode = 2;
                    break;
                case "Reassociating":
                    statusCode = 3;
                    break;
                case "Removing":
                    statusCode = 4;
                    break;
                case "Updating":
                    statusCode = 5;
                    break;
                case "Pending":
                    statusCode = 6;
                    break;
                case "MaintenanceMode":
                    statusCode = 7;
                    break;
                case "NeedsAttention":
                    statusCode = 8;
                    break;
                case "OK":
                    statusCode = 9;
                    break;
                case "Limited":
                    statusCode = 10;
                    break;
                default:
                    statusCode = -1;
                    break;
            }

            int statusCode_Com;
            // CommunicationState becomes channel 4, with unlisted names giving -1.
            switch (data[3].Substring(data[3].IndexOf(':') + 2))
            {
                case "Responding":
                    statusCode_Com = 0;
                    break;
                case "NotResponding":
                    statusCode_Com = 1;
                    break;
                case "AccessDenied":
                    statusCode_Com = 2;
                    break;
                case "Connecting":
                    statusCode_Com = 3;
                    break;
                case "Disconnecting":
                    statusCode_Com = 4;
                    break;
                case "Resetting":
                    statusCode_Com = 5;
                    break;
                case "NoConnection":
                    statusCode_Com = 6;
                    break;
                default:
                    statusCode_Com = -1;
                    break;
            }

            int statusCode_CN;
            // If HostCluster (data[10]) has nothing after its colon, the host is in no cluster and
            // the code is 3 regardless of data[7].
            if (string.IsNullOrEmpty(data[10].Substring(data[10].IndexOf(':') + 1).Trim()))
            {
                statusCode_CN = 3;
            }
            else
            {
                // For clustered hosts, ClusterNodeStatus maps Running to 1, Stopped to 2 and any
                // other text to 0.
                switch (data[7].Substring(data[7].IndexOf(':') + 2))
                {
                    case "Running":
                        statusCode_CN = 1;
                        break;
                    case "Stopped":
                        statusCode_CN = 2;
                        break;
                    default:
                        statusCode_CN = 0;
                        break;
                }
            }
            int statusCode_VMM;
            // VirtualServerState becomes channel 6 with the same Running/Stopped/other scheme as
            // the cluster status, but without the no-cluster case.
            switch (data[8].Substring(data[8].IndexOf(':') + 2))
            {
                case "Running":
                    statusCode_VMM = 1;
                    break;
                case "Stopped":
                    statusCode_VMM = 2;
                    break;
                default:
                    statusCode_VMM = 0;
                    break;
            }
            int statusCode_Comp;
            // ComputerState becomes channel 7; unlisted names give -1.
            switch (data[9].Substring(data[9].IndexOf(':') + 2))
            {
                case "Adding":
                    statusCode_Comp = 0;
                    break;
                case "Removing":
                    statusCode_Comp = 1;
                    break;
                case "Responding":
                    statusCode_Comp = 2;
                    break;
                case "NotResponding":
                    statusCode_Comp = 3;
                    break;
                case "AccessDenied":
                    statusCode_Comp = 4;
                    break;
                case "Updating":
                    statusCode_Comp = 5;
                    break;
                case "Reassociating":
                    statusCode_Comp = 6;
                    break;
                case "Pending":
                    statusCode_Comp = 7;
                    break;
                case "MaintenanceMode":
                    statusCode_Comp = 8;
                    break;
                default:
                    statusCode_Comp = -1;
                    break;
            }
            Console.WriteLine("<prtg>");
            Console.WriteLine("  <result>");
            Console.WriteLine("    <channelid>0</channelid>");
            // Channel 0 passes CpuUtilization from data[4] through as text.
            Console.WriteLine("    <value>{0}</value>", data[4].Substring(data[4].IndexOf(':') + 2));
            Console.WriteLine("  </result>");
            Console.WriteLine("  <result>");
            Console.WriteLine("    <channelid>1</channelid>");
            Console.WriteLine("    <Unit>BytesMemory</Unit>");
            Console.WriteLine("    <value>{0}</value>", availMemory);
            Console.WriteLine("  </result>");
            Console.WriteLine("  <result>");
            Console.WriteLine("    <channelid>2</channelid>");
            Console.WriteLine("    <float>1</float>");
            // Free memory as a percentage, formatted with en-US so the decimal separator is a
            // point. Example: availMemory 2,147,483,648 and totalMemory 8,589,934,592 give 25. A
            // totalMemory of 0 yields infinity or NaN from the double division, not an exception.
            Console.WriteLine("    <value>{0}</value>", (100 * ((double)availMemory / totalMemory)).ToString(new CultureInfo("en-US")));
            Console.WriteLine("  </result>");
            Console.WriteLine("  <result>");
            Console.WriteLine("    <channelid>3</channelid>");
            Console.WriteLine("    <value>{0}</value>", statusCode);
            Console.WriteLine("  </result>");
            Console.WriteLine("  <result>");
            Console.WriteLine("    <channelid>4</channelid>");
            Console.WriteLine("    <value>{0}</value>", statusCode_Com);
            Console.WriteLine("  </result>");
            Console.WriteLine("  <result>");
            Console.WriteLine("    <channelid>5</channelid>");
            Console.WriteLine("    <value>{0}</value>", statusCode_CN);
            Console.WriteLine("  </result>");
            Console.WriteLine("  <result>");
            Console.WriteLine("    <channelid>6</channelid>");
            Console.WriteLine("    <value>{0}</value>", statusCode_VMM);
            Console.WriteLine("  </result>");
            Console.WriteLine("  <result>");
            Console.WriteLine("    <channelid>7</channelid>");
            Console.WriteLine("    <value>{0}</value>", statusCode_Comp);
            Console.WriteLine("  </result>");
            Console.WriteLine("  <result>");
            Console.WriteLine("    <channelid>8</channelid>");
            // Channel 8 is the VM count $i, printed as the whole line without colon stripping
            // because that line is a bare number.
            Console.WriteLine("    <value>{0}</value>", data[14]);
            Console.WriteLine("  </result>");
            Console.WriteLine("  <text>OK</text>");
            Console.WriteLine("</prtg>");
        }


        /// <summary>
        /// Lists every volume of every host as an &lt;item&gt; with the host FQDN and the volume
        /// name.
        /// </summary>
        private static void getVolumeList(Runspace runspace)
        {
            // Expanding DiskVolumes emits one object per volume, and the host's
            // FullyQualifiedDomainName property is added to each, so every record has exactly two
            // properties.
            string[] data = runRequest("Get-VMHost | Select -Expand DiskVolumes FullyQualifiedDomainName | fl FullyQualifiedDomainName, Name", runspace);

            Console.WriteLine("<prtg>");
            // Two properties plus a blank separator give a stride of 3 from index 2. Example: 11
            // entries give (11 - 5) / 3 = 2 volumes, at indexes 2-3 and 5-6.
            for (int i = 0; i < ((data.Count() - 5) / 3); i++)
            {

                Console.WriteLine("  <item>");
                Console.WriteLine("    <host>{0}</host>", data[3 * i + 2].Substring(data[3 * i + 2].IndexOf(':') + 2));
                Console.WriteLine("    <volume>{0}</volume>", data[3 * i + 3].Substring(data[3 * i + 3].IndexOf(':') + 2));

                Console.WriteLine("  </item>");
            }

            Console.WriteLine("</prtg>");
        }

        /// <summary>
        /// Prints free bytes and free percentage for one volume, using named channels instead of
        /// channel ids.
        /// </summary>
        private static void getVolumeData(Runspace runspace)
        {
            // data[2] and data[3] are the Capacity and FreeSpace lines; both are parsed as long
            // and then held as double for the division.
            string[] data = runRequest(string.Format("Get-VMHostVolume {0} -VMHost {1} | fl Capacity, FreeSpace", quoteArgument(Config.Config.Instance["id"]), quoteArgument(Config.Config.Instance["hostServer"])), runspace);
            double capacity = long.Parse(data[2].Substring(data[2].IndexOf(':') + 2));
            double freeSpace = long.Parse(data[3].Substring(data[3].IndexOf(':') + 2));

            Console.WriteLine("<prtg>");
            Console.WriteLine("  <result>");
            Console.WriteLine("    <channel>Free Bytes</channel>");
            Console.WriteLine("    <value>{0}</value>", freeSpace);
            Console.WriteLine("  </result>");
            Console.WriteLine("  <result>");
            Console.WriteLine("    <channel>Free Space</channel>");
            Console.WriteLine("    <float>1</float>");
            // The percentage is computed in double arithmetic, so 50 GB free of 200 GB gives 25; a
            // capacity of 0 gives infinity or NaN, not an exception.
            Console.WriteLine("    <value>{0}</value>", 100 * freeSpace / capacity);
            Console.WriteLine("  </result>");
            Console.WriteLine("  <text>OK</text>");
            Console.WriteLine("</prtg>");
        }


        /// <summary>
        /// Runs the script on the remote runspace after loading the VMM cmdlets and connecting to
        /// the VMM server there, then returns the whole output as an array of lines.
        /// </summary>
        private static string[] runRequest(string script, Runspace runspace)
        {
            Collection<PSObject> retVal = new Collection<PSObject>();

            try
            {
                // All scripts share one pipeline, so the module and server connection set up by
                // the first two are in place when the caller's script runs.
                Pipeline pipeline = runspace.CreatePipeline();
                // Windows 6.2 and later load the VMM module from its install path; older versions
                // add the VMM snap-in instead.
                pipeline.Commands.AddScript(@"if ([System.Environment]::OSVersion.Version -ge (new-object 'Version' 6,2)) { Import-Module ""C:\Program Files\Microsoft System Center 2012\Virtual Machine Manager\bin\psModules\virtualmachinemanager\virtualmachinemanager"" } else { Add-PSSnapin Microsoft.SystemCenter.VirtualMachineManager }");
                // Connects to the server on the remote machine itself (localhost) with the cmdlet
                // name of the matching version; Out-Null keeps the connection object out of the
                // returned text.
                pipeline.Commands.AddScript(@"if ([System.Environment]::OSVersion.Version -ge (new-object 'Version' 6,2)) { Get-SCVMMServer localhost | Out-Null } else { Get-VMMServer localhost | Out-Null }");

                pipeline.Commands.AddScript(script);
                // Out-String joins all formatted output into a single string, which is why only
                // retVal[0] is read below.
                pipeline.Commands.Add("Out-String");
                retVal = pipeline.Invoke();
            }
            catch (Exception ex)
            {
                // Errors about loading the extended type data file are replaced by a hint about
                // the execution policy for the module path. PrintError ends the process in both
                // branches, so retVal is only indexed after a successful Invoke.
                if (ex.Message.Contains("The following error occurred while loading the extended type data file"))
                {
                    PrintError("Please configure the execution policy on the target system to allow the Import of the module \"C:\\Program Files\\Microsoft System Center 2012\\Virtual Machine Manager\\bin\\psModules\\virtualmachinemanager\\virtualmachinemanager\".");
                }
                else
                {
                    PrintError(ex.Message);
                }
            }
            // Turning CRLF into CR and splitting on CR gives one entry per output line, with blank
            // lines kept as empty entries that the callers' fixed indexes count.
            return retVal[0].ToString().Replace("\r\n", "\r").Split('\r');
        }

        /// <summary>
        /// Wraps a value in a single-quoted PowerShell string literal so it cannot alter the script
        /// </summary>
        private static string quoteArgument(object value)
        {
            // A null value, such as an optional parameter that was not given, becomes the empty
            // literal ''.
            string text = value == null ? string.Empty : value.ToString();
            string quoted = "'";
            foreach (char ch in text)
            {
                // Each apostrophe or typographic single quote is written twice, which is how a
                // single-quoted literal escapes it; for example ab'c becomes 'ab''c'.
                if ("'\u2018\u2019\u201A\u201B".IndexOf(ch) != -1)
                {
                    quoted += ch;
                }
                quoted += ch;
            }
            return quoted + "'";
        }


        /// <summary>
        /// Copies each character of the plain password into a SecureString for the PSCredential.
        /// </summary>
        private static SecureString createPassword(string strPassword)
        {
            SecureString pw = new SecureString();
            foreach (char ch in strPassword)
            {
                pw.AppendChar(ch);
            }
            return pw;
        }

        /// <summary>
        /// Writes an error document with &lt;error&gt;1&lt;/error&gt; and the message, then ends
        /// the process, so no code after a PrintError call runs.
        /// </summary>
        private static void PrintError(string errorText)
        {
            Console.WriteLine("<prtg>");
            Console.WriteLine("\t<error>1</error>");
            Console.WriteLine("\t<text>{0}</text>", errorText);
            Console.Write("</prtg>");
            // Exit code 5 is returned for each reported error, whether it came from argument
            // parsing, the remote script or a query method.
            Environment.Exit(5);
        }
    }
}
