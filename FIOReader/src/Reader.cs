using System;
using System.Collections.Generic;
using System.Xml;
using LanguageClass;
using Type;

namespace FIOReader
{
    /// <summary>
    /// Reads the Factory I/O file: the Modbus TCP driver's offsets and counts, kept in Offset and
    /// Count for the port checks and the exports, and the scene's tags as variables.
    /// </summary>
    public class Reader
    {
        public static Dictionary<string, int> Offset = new Dictionary<string, int>();
        public static Dictionary<string, int> Count = new Dictionary<string, int>();

        /// <summary>
        /// The tags by name: I/O role, Modbus address as port, and type.
        /// </summary>
        public Dictionary<string, Variable> Variables { get; } = new Dictionary<string, Variable>();

        public Reader(string fileName)
        {
            XmlDocument document = new XmlDocument();
            try
            {
                document.Load(fileName);
            }
            catch (XmlException)
            {
                throw new Exception(Language.CurrentLanguage.ToString(TextEnum.GenErrXML_TypeFile, Language.CurrentLanguage.ToString(TextEnum.FIO)));
            }

            XmlElement driver = document.DocumentElement["driver"];
            if (driver == null)
                throw new Exception(Language.CurrentLanguage.ToString(TextEnum.GenFIOErrModbusTCP));
            foreach (string table in new[] { "BitInput", "BitOutput", "NumericInput", "NumericOutput" })
            {
                Offset[table + "Offset"] = int.Parse(driver.GetAttribute(table + "Offset"));
                Count[table + "Count"] = int.Parse(driver.GetAttribute(table + "Count"));
            }

            foreach (XmlElement tag in document.DocumentElement.GetElementsByTagName("tag"))
            {
                string name = tag.GetAttribute("name");
                // Modbus holds bits and 16-bit registers: every numeric tag is a word.
                TypeEnum type = tag.GetAttribute("type") == "Bool" ? TypeEnum.TypeBool : TypeEnum.TypeShort;
                IOEnum io = tag.GetAttribute("io") == "Input" ? IOEnum.Input : IOEnum.Output;
                Variables.Add(name, new Variable(name, type, io, int.Parse(tag.GetAttribute("address"))));
            }
        }
    }
}
