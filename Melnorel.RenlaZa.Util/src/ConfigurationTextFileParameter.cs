/*
 * Holds one entry of a sectioned text configuration file: its section, name and value, set by the
 * constructor and writable afterwards.
 */
namespace Melnorel.RenlaZa
{
    public class ConfigurationTextFileParameter
    {
        public string Section { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }

        public ConfigurationTextFileParameter(string section, string name, string value)
        {
            this.Section = section;
            this.Name = name;
            this.Value = value;
        }
    }
}
