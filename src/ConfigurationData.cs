/*
 * Wraps the configuration block as a byte array that XML serialization writes as hex. Serialize
 * accepts only 180-byte data and returns the stored array itself, not a copy. Deserialize wraps
 * whatever array it gets without checking its length.
 */
using System.Xml.Serialization;

namespace RENDANOR.MesSyII.Lib
{
    public class ConfigurationData
    {
        [XmlElement(DataType = "hexBinary")]
        public byte[] Data;

        private static string Source = "ConfigurationData";
        private const int Length = 180;

        public ConfigurationData()
        {
        }
        public ConfigurationData(
            byte[] data)
        {
            this.Data = data;
        }

        /// <summary>
        /// The stored configuration is always exactly 180 bytes.
        /// </summary>
        public static byte[] Serialize(
            ConfigurationData configuration)
        {
            // A null Data throws NullReferenceException here. Any length other than 180 throws
            // through Error.Throw, with the message "ConfigurationData: Configuration data length
            // must be 180 bytes."
            if (configuration.Data.Length != Length)
            {
                Error.Throw(Source, "Configuration data length must be {0} bytes.", Length);
            }
            return configuration.Data;
        }

        public static ConfigurationData Deserialize(
            byte[] data)
        {
            // An array of the wrong length is accepted here and only rejected when it is
            // serialized again.
            return new ConfigurationData(data);
        }
    }
}
