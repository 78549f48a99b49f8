using System;

namespace SCVMMSensor.Config
{
    /// <summary>
    /// This class can be used to add a configuration item of any enum type.
    /// If for example the value "myValue" for the argument "enum" of the then
    /// parsing configuration item for some application is to be used:
    /// 1)  Create an enum class, like
    ///     enum myEnum{ myValue };
    /// 2)  Create an ConfigItemEnum of this type
    ///     new ConfigItemEnum<myEnum>("blah", "blah", "blah", true);
    /// 3)  Add it to the Config class as parameter
    ///     Config.Instance.Items.Add(item);
    ///     
    /// during starte-up the argument for the value must have the type "-enum=value"
    /// The config class takes care of erronious parameters
    /// 
    /// 4) You can acess the read-in value via the derived property "enumValue"
    ///    with the type of the enum.
    /// </summary>
    /// <typeparam name="T">Enum as type</typeparam>
    class ConfigItemEnum<T> : ConfigItem
    {
        /// <summary>
        /// Unboxes Value, so reading it while Value is null throws.
        /// </summary>
        public T enumValue
        {
            get { return (T)Value; }
        }

        public ConfigItemEnum(string name, string parameterName, string description, bool isMandatory)
            : base(name, parameterName, description, isMandatory)
        {

        }

        public ConfigItemEnum(string name, string parameterName, string description, int defaultValue)
            : base(name, parameterName, description, defaultValue)
        {

        }

        internal override bool Parse(string value)
        {
            // IsDefined with a string matches enum names only and is case-sensitive, so "listvms"
            // or "0" is rejected.
            if(Enum.IsDefined(typeof(T), value))
            {
                Value = Enum.Parse(typeof(T), value);
            }
            else
            {
                string options = "";
                foreach (string item in Enum.GetNames(typeof(T)))
                {
                    options += item + " | ";
                }
                // Strips the trailing " | ", e.g. "A | B | " becomes "A | B".
                options = options.Substring(0, options.Length - 3);
                // Throws rather than returning false so that the list of valid names reaches the
                // error text.
                throw new ConfigException(string.Format("The value for Parameter {0} is invalid. Valid values are: {1}", this.Name, options));
            }
            return true;
        }
    }
}
