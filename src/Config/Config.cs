using System;
using System.Collections.ObjectModel;

namespace SCVMMSensor.Config
{
    /// <summary>
    /// This Class is used to parse and check a collection of configuration arguments.
    /// It is implemented as a Singleton.
    /// </summary>
    public class Config
    {
        /// <summary>
        /// Created on first access to Instance, so items added through Items in one place are
        /// visible to every later lookup in the process.
        /// </summary>
        private static Config _instance;

        /// <summary>
        /// This singleton instance of the Config class is the main interface for all the 
        /// configuration arguments
        /// </summary>
        public static Config Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new Config();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Constructor of the Config class.
        /// Because of the singleton pattern it is private
        /// </summary>
        private Config()
        {
            Items = new Collection<ConfigItem>();
        }

        /// <summary>
        /// Indexed accessor to all configuration entries.
        /// It is possible to get and set config values by using the accessor. 
        /// </summary>
        /// <param name="name">Name of the config item. Is case insensitive</param>
        /// <returns>Value of the item. If unset its null</returns>
        public object this[string name]
        {
            get
            {
                // Lookup is case-insensitive on Name, and the first matching item wins.
                foreach (ConfigItem item in Items)
                {
                    if (item.Name.ToLower().Equals(name.ToLower()))
                    {
                        return item.Value;
                    }
                }
                // An unknown name throws, while a known but unset item returns null, so callers
                // can tell the two apart.
                throw new IndexOutOfRangeException(string.Format("Could not find any Entry for the Key {0}", name));
            }
            set {
                // An unknown name is ignored here without any error, and every item with a
                // matching Name is updated.
                foreach (ConfigItem item in Items)
                {
                    if (item.Name.ToLower().Equals(name.ToLower()))
                    {
                        item.Value = value;
                    }
                }
            }
        }

        public System.Collections.Generic.ICollection<ConfigItem> Items { get; private set; }

        /// <summary>
        /// This funnction parses an array of input arguments.
        /// The arguments should have the format "-[Parametername]=[Value]"
        /// </summary>
        /// <param name="configArguments">input arguments an array of string</param>
        /// <param name="errorText">Will be the predefined text of any occured error</param>
        /// <returns>true if all input arguments parsed correctly and all mandatory items are set</returns>
        /// 
        public bool parseArguments(string[] args, out string errorText)
        {
            errorText = string.Empty;
            bool retval = true;
            
            foreach (string arg in args)
            {
                // Parse errors are collected rather than stopping the loop, so one run reports
                // every bad argument, joined with " - ".
                try
                {
                    retval &= parseArgument(arg);
                }
                catch (ConfigException ex)
                {
                    if(!(String.IsNullOrEmpty(errorText)))
                    {
                        errorText += " - ";
                    }
                    errorText += ex.Message;
                    retval = false;
                }
            }

            // The integrity check runs even after parse errors so that missing mandatory items are
            // reported in the same message. Its text is appended with no separator.
            string errorCheck;
            retval &= checkIntegrity(out errorCheck);
            errorText += errorCheck;
 
            return retval;
        }


        /// <summary>
        /// this function parses a single argument and sets any value an the corresponding 
        /// configuration items
        /// </summary>
        /// <param name="arg">A single argument in the form "-[Parametername]=[Value]"</param>
        /// <returns></returns>
        private bool parseArgument(string arg)
        {
            // The shortest accepted form is four characters, e.g. "-a=b". A leading '-' and at
            // least one '=' are required.
            if (arg.Length < 4 || arg[0] != '-' || arg.IndexOf('=') == -1)
            {
                throw new ConfigException(string.Format("Argument {0} is invalid.", arg));
            }
            // The name is the text between '-' and the first '=', lowercased to match the
            // lowercased ParameterName, e.g. "-Act=ListVMs" gives "act".
            string parameter = arg.Substring(1, arg.IndexOf('=')-1).ToLower();

            // Catches arguments like "-=abc", which pass the length check but have no name.
            if (parameter.Length == 0)
            {
                throw new ConfigException(string.Format("Argument {0} is invalid.", arg));
            }

            foreach (ConfigItem item in Items)
            {
                if (item.ParameterName.Equals(parameter))
                {
                    // Everything after the first '=' is the value, so a value may itself contain
                    // '='. Surrounding blanks are trimmed.
                    string value = arg.Substring(arg.IndexOf('=') + 1).Trim();
                    if (value.Length > 0)
                    {
                        return item.Parse(value);
                    }
                    else
                    {
                        throw new ConfigException(string.Format("Argument {0} does not specify a value.", arg));
                    }
                }
            }

            throw new ConfigException(string.Format("Unknown Parametername {0}", parameter));
        }


        /// <summary>
        /// This function checks the integrity of all the configuration values.
        /// It checks if all mandatory items are set and if all the dependend 
        /// items (i.e. if an dependesd item is set all the subsequent items need to be set)
        /// are also set
        /// </summary>
        /// <param name="errorText">The predefined text of all the occured errors. Text will be set even if function returns true</param>
        /// <returns>true if all integrity checks passed</returns>
        private bool checkIntegrity(out string errorText)
        {

            bool retval = true;
            errorText = string.Empty;
            string mandatoryText;

            // Run integrity check for all mandatory items
            foreach (ConfigItem item in Items)
            {
                // Every item is checked, even after one fails, and each item's error lines are
                // concatenated.
                retval &= item.checkIntegrity(out mandatoryText);
                errorText += mandatoryText;
            }

            return retval;
        }

    }
}
