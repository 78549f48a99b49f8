using System;
using System.Collections.Generic;

namespace SCVMMSensor.Config
{
    /// <summary>
    /// A named configuration entry. Value stays null until an argument is parsed, unless a default
    /// was given.
    /// </summary>
    public class ConfigItem
    {
        public virtual string Name { get; protected set; }
        public virtual object Value { get; set; }
        public virtual string ParameterName { get; protected set; }
        public virtual string Description { get; protected set; }
        public virtual bool IsMandatory { get; protected set; }
        public virtual IList<ConfigItem> Dependencies { get; protected set; }

        /// <summary>
        /// Constructor for a given configuration item.
        /// </summary>
        /// <param name="name">Name of the configuration item. Can be used to get and set value by using the Config Class</param>
        /// <param name="parameterName">Name of the parameter. This'll be used to identify the different arguments</param>
        /// <param name="description">Description of the argument. This'll be used to create a help message</param>
        /// <param name="isMandatory">true if there is no default value</param>
        public ConfigItem(string name, string parameterName, string description, bool isMandatory)
        {
            Name = name;
            // Stored lowercase because Config.parseArgument compares it against the lowercased
            // argument name.
            ParameterName = parameterName.ToLower();
            Description = description;
            IsMandatory = isMandatory;
            Dependencies = new List<ConfigItem>();
        }


        /// <summary>
        /// Constructor for a given configuration item.
        /// </summary>
        /// <param name="Name">Name of the configuration item. Can be used to get and set value by using the Config Class</param>
        /// <param name="ParameterName">Name of the parameter. This'll be used to identify the different arguments</param>
        /// <param name="Description">Description of the argument. This'll be used to create a help message</param>
        /// <param name="defaultValue">Specifies the value that is to be used if no value for this argument is set</param>
        public ConfigItem(string name, string parameterName, string description, object defaultValue)
            : this(name, parameterName, description, false)
        {
            // An item with a default is never mandatory, and it already has a Value, so it passes
            // the integrity check without an argument.
            Value = defaultValue;
        }


        /// <summary>
        /// Add any additional parsing code by deriving from the class.
        /// </summary>
        /// <param name="Argument">Value that was set</param>
        /// <returns>true if Value is valid</returns>
        internal virtual bool Parse(string Argument)
        {
            // Returns false instead of throwing. Config.parseArgument only passes non-empty
            // trimmed values.
            if (string.IsNullOrEmpty(Argument))
            {
                return false;
            }
            Value = Argument;
            return true;
        }


        /// <summary>
        /// Interface to check the integrity of the configuration item
        /// </summary>
        /// <param name="errorText">The pre defined text of these errors</param>
        /// <param name="force">If true integrity check is done, even if item is not set</param>
        /// <returns></returns>

        public virtual bool checkIntegrity(out string errorText, bool force = false)
        {
            errorText = string.Empty;
            bool retval = true;

            // force is set when this item is checked as a dependency of an item that has a value,
            // so it must have a value too.
            if (IsMandatory || force)
            {
                if (Value == null)
                {
                    retval = false;
                    errorText += string.Format("Missing mandatory parameter {0} (-{1}=)\r\n", Name, ParameterName);
                }
            }
            // Dependencies are checked only when this item has a value. An unset optional item
            // ignores them.
            if(Value != null)
            {
                string dependancyError;
                foreach(ConfigItem item in Dependencies)
                {
                    if(item.checkIntegrity(out dependancyError, true) == false)
                    {
                        retval = false;
                        errorText += string.Format("Missing dependancies for {0}:\r\n{1}", Name, dependancyError);
                    }
                }
            }
            return retval;
        }
    }
}
