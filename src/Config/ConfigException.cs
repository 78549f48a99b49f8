/*
 * Signals a rejected command-line argument or value, whose message parseArguments gathers into its
 * error text.
 */
using System;
namespace SCVMMSensor.Config
{
    class ConfigException : Exception
    {
        public ConfigException(string message) : base(message)
        {
        }
        public ConfigException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
