/*
 * Unit tests of the argument parser of the shared Config singleton. Each test registers its own
 * ConfigItem objects, calls parseArguments through Parse, and checks the boolean result, the error
 * text and the values read back through the indexer or an item's Value. Every test changes the
 * same instance, so the constructor empties Items first. xUnit builds a new ConfigTests object for
 * each test, so no item carries over from one test into the next.
 */
using SCVMMSensor.Config;
using Xunit;

namespace SCVMMSensor.Tests
{
    /// <summary>
    /// The argument rules of Config. Config is a singleton, so each test starts from no items.
    /// </summary>
    public class ConfigTests
    {
        /// <summary>
        /// The enum error text lists the names in this order, as Red | Green.
        /// </summary>
        public enum Colour { Red, Green }

        public ConfigTests()
        {
            Config.Config.Instance.Items.Clear();
        }

        private static bool Parse(out string errorText, params string[] args)
        {
            // Returns the parser's verdict, with errorText holding the joined messages. The first
            // test checks that errorText is empty on success.
            return Config.Config.Instance.parseArguments(args, out errorText);
        }

        [Fact]
        public void ParseArguments_SetsValuesByParameterName()
        {
            Config.Config.Instance.Items.Add(new ConfigItem("Host", "host", "", true));
            Config.Config.Instance.Items.Add(new ConfigItem("Password", "pass", "", true));

            // -Host matches the parameter host even though the case differs. Only the first '='
            // splits name from value, and the value is trimmed, so "-pass= a=b " stores a=b.
            Assert.True(Parse(out string errorText, "-Host=scvmm01", "-pass= a=b "));

            Assert.Equal(string.Empty, errorText);
            // The indexer finds the Host item from the lower-case string "host".
            Assert.Equal("scvmm01", Config.Config.Instance["host"]);
            Assert.Equal("a=b", Config.Config.Instance["Password"]);
        }

        /// <summary>
        /// Host is optional here, so each case yields exactly one error. The cases are: no '=', no
        /// leading '-', an empty name, a blank value (which the message quotes untrimmed), and a
        /// parameter that no item declares.
        /// </summary>
        [Theory]
        [InlineData("-x", "Argument -x is invalid.")]
        [InlineData("a=b", "Argument a=b is invalid.")]
        [InlineData("-=abc", "Argument -=abc is invalid.")]
        [InlineData("-host=  ", "Argument -host=   does not specify a value.")]
        [InlineData("-port=1", "Unknown Parametername port")]
        public void ParseArguments_RejectsBadArgument(string arg, string expected)
        {
            Config.Config.Instance.Items.Add(new ConfigItem("Host", "host", "", false));

            Assert.False(Parse(out string errorText, arg));

            Assert.Equal(expected, errorText);
        }

        [Fact]
        public void ParseArguments_JoinsErrorsAndNamesMissingMandatoryItems()
        {
            Config.Config.Instance.Items.Add(new ConfigItem("Host", "host", "", true));
            Config.Config.Instance.Items.Add(new ConfigItem("Username", "user", "", true));

            // Argument errors are joined with " - ". The missing mandatory lines follow directly
            // with no separator, each ending in \r\n, in the order of Items.
            Assert.False(Parse(out string errorText, "-x", "-port=1"));

            Assert.Equal("Argument -x is invalid. - Unknown Parametername port"
                + "Missing mandatory parameter Host (-host=)\r\nMissing mandatory parameter Username (-user=)\r\n", errorText);
        }

        [Fact]
        public void ParseArguments_RequiresDependenciesOfASetItemOnly()
        {
            ConfigItem volume = new ConfigItem("Volume", "id", "", false);
            ConfigItem hostServer = new ConfigItem("HostServer", "hostServer", "", false);
            volume.Dependencies.Add(hostServer);
            Config.Config.Instance.Items.Add(volume);
            Config.Config.Instance.Items.Add(hostServer);

            // While Volume is unset, the optional HostServer is not needed. Once -id sets Volume,
            // its dependency becomes required, and the message lowercases the parameter, so
            // hostServer shows as -hostserver=.
            Assert.True(Parse(out string unsetText));
            Assert.False(Parse(out string errorText, "-id=C:\\"));

            Assert.Equal("Missing dependancies for Volume:\r\nMissing mandatory parameter HostServer (-hostserver=)\r\n", errorText);
        }

        [Fact]
        public void ConfigItemEnum_AcceptsExactNamesAndListsTheValidOnes()
        {
            Config.Config.Instance.Items.Add(new ConfigItemEnum<Colour>("Colour", "colour", "", true));

            // Only the exact name parses, and the indexer then gives back the enum value itself.
            Assert.True(Parse(out string validText, "-colour=Green"));
            Assert.Equal(Colour.Green, Config.Config.Instance["Colour"]);

            // A name in the wrong case and Green's numeric value are both refused with the same
            // list of valid names.
            foreach (string value in new[] { "green", "1" })
            {
                Assert.False(Parse(out string errorText, "-colour=" + value));
                Assert.Equal("The value for Parameter Colour is invalid. Valid values are: Red | Green", errorText);
            }
        }

        [Fact]
        public void ConfigItemInteger_RejectsNonNumbersAndHoldsInclusiveBounds()
        {
            ConfigItemInteger count = new ConfigItemInteger("Count", "count", "", false) { Minimum = 1, Maximum = 10 };
            Config.Config.Instance.Items.Add(count);

            // Both bounds parse, so the range is inclusive, and Value holds the last number
            // parsed, 10.
            Assert.True(Parse(out string lowText, "-count=1"));
            Assert.True(Parse(out string highText, "-count=10"));
            Assert.Equal(10, count.Value);

            Assert.False(Parse(out string wordText, "-count=ten"));
            Assert.Equal("Integer exspected for Parameter Count.", wordText);
            // 0 and 11 give the same message, whether the value falls below the range or above it.
            foreach (string value in new[] { "0", "11" })
            {
                Assert.False(Parse(out string errorText, "-count=" + value));
                Assert.Equal("Value for Parameter Count is too high. The value must be between 1 and 10", errorText);
            }
        }

        [Fact]
        public void Indexer_ThrowsForAnUnknownNameAndGivesNullForAnUnsetItem()
        {
            Config.Config.Instance.Items.Add(new ConfigItem("ID", "id", "", false));

            // A known but unset item gives null, while a name that matches no item throws.
            Assert.Null(Config.Config.Instance["id"]);
            Assert.Throws<System.IndexOutOfRangeException>(() => Config.Config.Instance["Host"]);
        }
    }
}
