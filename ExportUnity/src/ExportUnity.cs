/*
 * Builds an XML export file from the embedded template: it clones the template, stamps both
 * headers with the current time, appends variable declarations to the first dataBlock, adds one
 * sectionDesc per section to the first taskDesc, and adds one program element per section before
 * saving to outputFileName. Inputs and outputs with a non-negative IOPort get a declaration under
 * a generated name plus an assignment line. These lines form two extra sections, one placed before
 * the caller's sections and one after them. Timers add TON instances.
 */
namespace ExportUnity
{
    using System.Collections.Generic;
    using System.Xml;
    using Type;
    using global::ExportUnity.Properties;
    using SFCtoST;
    using LanguageClass;

    public static class ExportUnity
    {
        /// <summary>
        /// Maps a variable type to the declared typeName, so byte, int and short all become INT. A
        /// variable whose type is missing here makes the indexer throw KeyNotFoundException partway
        /// through Export, before anything is saved.
        /// </summary>
        private static readonly Dictionary<TypeEnum, string> ListeType = new Dictionary<TypeEnum, string>
        {
            { TypeEnum.TypeBool, "EBOOL" },
            { TypeEnum.TypeByte, "INT" },
            { TypeEnum.TypeInt, "INT" },
            { TypeEnum.TypeShort, "INT" },
            { TypeEnum.TypeTime, "TIME" },
        };

        /// <summary>
        /// program maps a section name to its ST text. A caller key that equals either generated
        /// section name makes Add throw ArgumentException.
        /// </summary>
        public static void Export(ICollection<Variable> variables, ICollection<PTimer> timers, string outputFileName,
            Dictionary<string, string> program)
        {
            XmlDocument orig = new XmlDocument();
            orig.LoadXml(Resources.modele_xef);
            XmlDocument source = (XmlDocument) orig.Clone();

            // The format uses H, so the hour is not zero-padded. Each header calls Now separately,
            // so the two stamps can differ by a second.
            source.GetElementsByTagName("fileHeader")[0].Attributes["dateTime"].InnerText =
                "date_and_time#" + System.DateTime.Now.ToString("yyyy-MM-dd-H:mm:ss");
            source.GetElementsByTagName("contentHeader")[0].Attributes["dateTime"].InnerText =
                "date_and_time#" + System.DateTime.Now.ToString("yyyy-MM-dd-H:mm:ss");

            // Only the first dataBlock receives declarations, so the template must contain at
            // least one.
            XmlNodeList dataBlock = source.GetElementsByTagName("dataBlock");
            string param = "";
            foreach (Variable variable in variables)
            {
                if (variable.IO == IOEnum.Input)
                {
                    if (variable.IOPort >= 0)
                    {
                        XmlElement myVariable = source.CreateElement("variables");
                        // Bool ports take "_" and other types take "_M". For example, port 3 gives
                        // the sensor text plus "_3" for a bool, or "_M3" for an int.
                        var variableName = $"{Language.CurrentLanguage.ToString(TextEnum.GenUnitySensor)}{(variable.Type == TypeEnum.TypeBool ? "_" : "_M")}{variable.IOPort}";
                        myVariable.SetAttribute("name", variableName);
                        myVariable.SetAttribute("typeName", ListeType[variable.Type]);
                        if (variable.IOPort != -1)
                        {
                            myVariable.SetAttribute("topologicalAddress", GenereVariablePort(variable));
                        }

                        dataBlock[0].AppendChild(myVariable);

                        // Copies each physical input into its internal name, as in "Alt := name;".
                        param += $"{variable.AlternativeName} := {variableName};\n";
                    }
                }
            }

            // The input-reading section is inserted first so it receives SectionOrder 1 ahead of
            // the caller's sections.
            Dictionary<string, string> newProgram = new Dictionary<string, string>
            {
                {Language.CurrentLanguage.ToString(TextEnum.GenUnityInputsFIOReading), param}
            };
            foreach (KeyValuePair<string, string> parameter in program)
            {
                newProgram.Add(parameter.Key, parameter.Value);
            }

            // Only the local parameter is rebound, so the caller's dictionary is left unchanged.
            program = newProgram;

            string output = "";
            foreach (Variable variable in variables)
            {
                if (variable.IO == IOEnum.Output)
                {
                    if (variable.IOPort >= 0)
                    {
                        XmlElement myVariable = source.CreateElement("variables");
                        var variableName = $"{Language.CurrentLanguage.ToString(TextEnum.GenUnityActuator)}{(variable.Type == TypeEnum.TypeBool ? "_" : "_M")}{variable.IOPort}";
                        myVariable.SetAttribute("name", variableName);
                        myVariable.SetAttribute("typeName", ListeType[variable.Type]);
                        if (variable.IOPort != -1)
                        {
                            myVariable.SetAttribute("topologicalAddress", GenereVariablePort(variable));
                        }

                        dataBlock[0].AppendChild(myVariable);
                        // The direction is reversed from inputs: the internal name is written to
                        // the physical name.
                        output += $"{variableName} := {variable.AlternativeName};\n";
                    }
                }
            }

            // Added after the caller's sections, so output writing comes last in enumeration and
            // in SectionOrder.
            program.Add(Language.CurrentLanguage.ToString(TextEnum.GenUnityOutputsFIOWritting), output); 

            // Every variable is also declared under AlternativeName, including mapped I/O ones,
            // which therefore end up with two declarations.
            foreach (Variable variable in variables)
            {
                XmlElement myVariable = source.CreateElement("variables");
                myVariable.SetAttribute("name", variable.AlternativeName);
                myVariable.SetAttribute("typeName", ListeType[variable.Type]);
                dataBlock[0].AppendChild(myVariable);
            }

            foreach (PTimer timer in timers)
            {
                // A timer whose T2 key is "inf" needs one TON; any other timer gets two, suffixed
                // "_1" and "_2" as its code calls them.
                if (timer.T2.Key == "inf")
                {
                    XmlElement myVariable = source.CreateElement("variables");
                    // For example, Numero 4 yields TON_4, while the two-instance branch yields
                    // TON_4_1 and TON_4_2.
                    myVariable.SetAttribute("name", "TON_" + timer.Numero);
                    myVariable.SetAttribute("typeName", "TON");
                    dataBlock[0].AppendChild(myVariable);
                }
                else
                {
                    XmlElement myVariable = source.CreateElement("variables");
                    myVariable.SetAttribute("name", "TON_" + timer.Numero + "_1");
                    myVariable.SetAttribute("typeName", "TON");
                    dataBlock[0].AppendChild(myVariable);
                    myVariable = source.CreateElement("variables");
                    myVariable.SetAttribute("name", "TON_" + timer.Numero + "_2");
                    myVariable.SetAttribute("typeName", "TON");
                    dataBlock[0].AppendChild(myVariable);
                }
            }

            XmlNodeList elm = source.GetElementsByTagName("taskDesc");
            // SectionOrder runs from 1 to n in the dictionary's enumeration order.
            int compt = 1;
            foreach (KeyValuePair<string, string> parameter in program)
            {
                XmlElement sectionDesc = source.CreateElement("sectionDesc");
                sectionDesc.SetAttribute("name", parameter.Key);
                sectionDesc.SetAttribute("SectionOrder", compt.ToString());
                elm[0].AppendChild(sectionDesc);
                compt++;
            }

            // Program elements go under the document's second top-level child node, so the
            // template must have at least two.
            elm = source.ChildNodes;
            foreach (KeyValuePair<string, string> parameter in program)
            {
                XmlElement STSource = source.CreateElement("STSource");
                // Setting InnerText escapes characters such as "<", so the ST text is stored
                // literally.
                STSource.InnerText = parameter.Value;

                XmlElement identProgram = source.CreateElement("identProgram");
                identProgram.SetAttribute("name", parameter.Key);
                identProgram.SetAttribute("type", "section");
                // Every section is bound to the MAST task.
                identProgram.SetAttribute("task", "MAST");

                identProgram.AppendChild(STSource);
                XmlElement programElement = source.CreateElement("program");

                programElement.AppendChild(identProgram);
                elm[1].AppendChild(programElement);
            }

            source.Save(outputFileName);
        }

        /// <summary>
        /// Returns "%M" plus the port for a bool and "%MW" plus the port otherwise. For example,
        /// port 12 of an int gives "%MW12".
        /// </summary>
        private static string GenereVariablePort(Variable output)
        {
            if (output.Type == TypeEnum.TypeBool)
            {
                return "%M" + output.IOPort;
            }

            return "%MW" + output.IOPort;
        }
    }
}
