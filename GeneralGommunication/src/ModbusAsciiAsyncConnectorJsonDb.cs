using System;
using System.Linq;

namespace GeneralGommunication
{
    class ModbusAsciiAsyncConnectorJsonDb
    {
        /// <summary>
        /// This default is what Addr keeps after deserializing a file whose JSON lacks an Addr
        /// property.
        /// </summary>
        public string Addr { get; set; } = "192.168.251.60:1502";
        
        // Save the applicable attributes
        // The attribute values of the connector are written to the JSON DB file.
        public static void Save(string jsonDbPath, ModbusAsciiAsyncConnector src)
        {
            if (String.IsNullOrEmpty(jsonDbPath))
                return;
            // If path is provided, correct parameter is there
            // Instantiate a new object of correct type (this object is specific to the JSON DB data file)...
            ModbusAsciiAsyncConnectorJsonDb c = new ModbusAsciiAsyncConnectorJsonDb
            {
                Addr = src.Addr
            };
            // Write the contents of object <c> to the file by serializing the object:
            try
            {
                // System.IO provides file IO:
                System.IO.File.WriteAllText(jsonDbPath, Newtonsoft.Json.JsonConvert.SerializeObject(c, Newtonsoft.Json.Formatting.Indented));
            }
            catch
            { }
        }
        
        // Loads the applicable attributes
        // The values read from the JSON DB file are assigned to the
        // attributes of the connector.
        public static bool Load(string jsonDbPath, ModbusAsciiAsyncConnector src)
        {
            if (String.IsNullOrEmpty(jsonDbPath))
                return false;
            // Save ignores its errors the same way, so a failed write only shows up as stale or
            // absent data on the next Load.
            try
            {
                if (System.IO.File.Exists(jsonDbPath))
                {
                    // Load the JSON file into a string
                    string s = System.IO.File.ReadAllText(jsonDbPath);
                    // Deserialize the string into an object of this type
                    ModbusAsciiAsyncConnectorJsonDb c = Newtonsoft.Json.JsonConvert.DeserializeObject
                        <ModbusAsciiAsyncConnectorJsonDb>(s);
                    // Read the property values, make the appropriate assingments
                    src.Addr = c.Addr;

                    // Reaching here means the file existed and parsed into an object; a file that
                    // holds only "null" makes c null, the access above throws, and the catch turns
                    // it into false.
                    return true;
                }
            }
            catch
            { }

            // Every failure ends here: empty path, missing file, read error or malformed JSON. The
            // connector's Addr is left untouched in all these cases.
            return false;
        }
    }
}
