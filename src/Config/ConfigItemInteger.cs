using System;
using System.Globalization;

namespace SCVMMSensor.Config
{
    /// <summary>
    /// Integer configuration item with optional inclusive bounds.
    /// </summary>
    class ConfigItemInteger : ConfigItem
    {
        /// <summary>
        /// Minimum value that is accepted by the config parser
        /// </summary>
        public Int32? Minimum { get; set; }
        /// <summary>
        /// Maximum value that is accepted by the config parser
        /// </summary>
        public Int32? Maximum { get; set; }

        /// <summary>
        /// Constructor for a given configuration item of Integer type
        /// </summary>
        /// <param name="Name">Name of the configuration item. Can be used to get and set value by using the Config Class</param>
        /// <param name="ParameterName">Name of the parameter. This'll be used to identify the different arguments</param>
        /// <param name="Description">Description of the argument. This'll be used to create a help message</param>
        /// <param name="IsMandatory">true in there is no default value</param>
        public ConfigItemInteger(string name, string parameterName, string description, bool isMandatory)
            : base(name, parameterName, description, isMandatory)
        {
            // A null bound means no limit on that side.
            Minimum = null;
            Maximum = null;
        }

        /// <summary>
        /// Constructor for a given configuration item.
        /// </summary>
        /// <param name="Name">Name of the configuration item. Can be used to get and set value by using the Config Class</param>
        /// <param name="ParameterName">Name of the parameter. This'll be used to identify the different arguments</param>
        /// <param name="Description">Description of the argument. This'll be used to create a help message</param>
        /// <param name="defaultValue">Specifies the value that is to be used if no value for this argument is set</param>
        public ConfigItemInteger(string name, string parameterName, string description, Int32 defaultValue)
            : base(name, parameterName, description, defaultValue)
        {
            // A null bound means no limit on that side.
            Minimum = null;
            Maximum = null;
        }

        /// <summary>
        /// parses the read in value 
        /// </summary>
        /// <param name="value">The parameter value, that has been read in</param>
        /// <returns>true if the value is valid for this integer item</returns>
        internal override bool Parse(string value)
        {
            
            int intValue;
            // NumberStyles.Any with en-US format accepts group separators, sign, parentheses and a
            // zero fraction, e.g. "1,000" gives 1000 and "5.0" gives 5. "5.5" and values outside
            // Int32 fail.
            if (Int32.TryParse(value, NumberStyles.Any, CultureInfo.GetCultureInfo("en-US").NumberFormat, out intValue))
            {
                Value = intValue;
            }
            else
            {
                throw new ConfigException(string.Format("Integer exspected for Parameter {0}.", this.Name));
            }
            // Both bounds are inclusive, e.g. with Minimum 1 and Maximum 10, 10 passes and 11
            // throws.
            if ( (Minimum != null && ((int)Value) < Minimum) 
                || (Maximum != null &&  ((int)Value) > Maximum ) )
            {
                throw new ConfigException(string.Format("Value for Parameter {0} is too high. The value must be between {1} and {2}", this.Name, Minimum, Maximum));
            }
            
            return true;
        }

    }
}
