/*
 * Turns a variable table, a list of timers and a Structured Text program into a PLCopen XML
 * project by filling a copy of the embedded template. Export runs everything in one pass. It first
 * rewrites every RE( and FE( call in the program into a trigger instance, then declares the
 * variables, timers and triggers. It then wraps the program body with copy statements between the
 * FIO global list and the local variables. Last, it fills the Ethernet connector's parameters with
 * the port mapping and the assembly sizes taken from the shared Reader.Count and Reader.Offset
 * tables.
 */
using Type;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using SFCtoST;
using FIOReader;

namespace ExportCodesys17
{
    public static class ExportCodesys_3_5_17
    {
        /// <summary>
        /// Maps each variable type to the element name written under a declaration's type node.
        /// Byte, int and short all become WORD. AppendVariables looks a type up here directly, so a
        /// type missing from this table throws KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<TypeEnum, string> ListeType = new Dictionary<TypeEnum, string>()
        {
            { TypeEnum.TypeBool, "BOOL" },
                { TypeEnum.TypeByte, "WORD" },
                { TypeEnum.TypeInt, "WORD" },
                { TypeEnum.TypeShort, "WORD" },
                { TypeEnum.TypeTime, "TIME" },
        };

        private static readonly Dictionary<TypeEnum, string> SuffixeName = new Dictionary<TypeEnum, string>()
        {
            { TypeEnum.TypeBool, "Bool" },
                { TypeEnum.TypeByte, "Word" },
                { TypeEnum.TypeInt, "Word" },
                { TypeEnum.TypeShort, "Word" },
                { TypeEnum.TypeTime, "Time" },
        };

        /// <summary>
        /// Edits and saves a working copy of the template. TriggerProcess must run before the
        /// declarations and the body are written, because it rewrites program and returns the
        /// trigger names that AppendTrigger declares. inputFileName needs at least two pieces when
        /// split on '.' and '\\', or the project name lookup throws IndexOutOfRangeException.
        /// </summary>
        public static void Export(Dictionary<string, Variable> variables,string outputFileName, string inputFileName, ICollection<PTimer> timers, string program)
        {
            // Counts only TypeShort variables mapped to a port (IOPort >= 0), input side first.
            // Mapping uses these counts to widen the numeric assembly sizes.
            Tuple<int, int> NumDoubleIo = Variables_i_or_o(variables.Values);
            int NumDoubleoutput = NumDoubleIo.Item1;
            int NumDoubleinput = NumDoubleIo.Item2;

            // Create an XML document
            XmlDocument xmlDoc = new XmlDocument();
            // The template is an XML string held in the assembly resources. LoadXml throws
            // XmlException if it is not well formed.
            string inputString = Properties.Resources.Codesys_3_5_17;
            xmlDoc.LoadXml(inputString);

            // All later edits go to this clone, so the loaded template document stays unchanged.
            XmlDocument xmlFile = (XmlDocument)xmlDoc.Clone();

            // Header
            XmlNodeList fileHeader = xmlFile.GetElementsByTagName("fileHeader");
            // Local time without a zone offset, in the same format as the modification time set
            // below.
            fileHeader[0].Attributes["creationDateTime"].InnerText = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
            fileHeader[0].Attributes["companyName"].InnerText = Environment.UserDomainName;


            char[] delimiters = new[] { '.', '\\' };
            // Piece count after splitting the path on '.' and '\\'. The name taken below is the
            // next-to-last piece. For example, "C:\\dir\\proj.xml" gives four pieces and the name
            // "proj". A path with no dot gives the folder name instead.
            int indexlastNode = inputFileName.Split(delimiters).Length;
            XmlNodeList contentHeader = xmlFile.GetElementsByTagName("contentHeader");
            contentHeader[0].Attributes["modificationDateTime"].InnerText = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
            contentHeader[0].Attributes["name"].InnerText = inputFileName.Split(delimiters)[indexlastNode - 2];

            // Find RE and FE occurances
            var reTriggers = TriggerProcess(ref program, "RE");
            var feTriggers = TriggerProcess(ref program, "FE");

            // Find GVL
            XmlNodeList GVLNode = xmlFile.GetElementsByTagName("globalVars");
            XmlNodeList pouNode;

            // Only a globalVars node whose name attribute is FIO receives the I/O declarations.
            // Nodes without a name attribute are skipped by the null check.
            foreach (XmlNode gvloi in GVLNode)
            {
                if (gvloi.Attributes["name"] != null && gvloi.Attributes["name"].Value == "FIO")
                {
                    // Both calls prepend, so in the finished list the outputs appear before the
                    // inputs, each group in reverse enumeration order.
                    AppendVariables(xmlFile, gvloi, variables.Values, IOEnum.Input);
                    AppendVariables(xmlFile, gvloi, variables.Values, IOEnum.Output);
                }
            }


            // Find POU
            pouNode = xmlFile.GetElementsByTagName("pou");
            foreach (XmlNode poui in pouNode)
            {
                // The declarations and the body are written only into the POU named PLC_PRG. The
                // XmlElement indexers below return null when the interface, localVars, body, ST or
                // xhtml child is missing, which then throws.
                if (poui.Attributes["name"] != null && poui.Attributes["name"].Value == "PLC_PRG")
                {
                    // Declaration
                    AppendVariables(xmlFile, poui["interface"]["localVars"], variables.Values);
                    AppendTimer(xmlFile, poui["interface"]["localVars"], timers);
                    AppendTrigger(xmlFile, poui["interface"]["localVars"], reTriggers, "RE");
                    AppendTrigger(xmlFile, poui["interface"]["localVars"], feTriggers, "FE");

                    // Corps du programme
                    program = STSetIO(variables.Values, IOEnum.Input) + "\n" + program + "\n" + STSetIO(variables.Values, IOEnum.Output);
                    // The text is set as InnerText, so characters such as '<' or '&' in the
                    // program are escaped when the document is saved.
                    poui["body"]["ST"]["xhtml"].InnerText = program;
                }
            
            }


            
            // Find the Ethernet connector parameter set
            XmlNodeList ConnectorNode = xmlFile.GetElementsByTagName("Connector");
            // Stays null if no Ethernet connector with moduleType 115 is found. SetPortIO and
            // Mapping then throw NullReferenceException when they read its ChildNodes.
            XmlNode HostParameterSet = null;

            foreach (XmlNode ConnectorI in ConnectorNode)
            {
                if (ConnectorI.Name == "Connector" && ConnectorI.Attributes["moduleType"] != null && ConnectorI.Attributes["moduleType"].Value == "115" && ConnectorI.Attributes["interface"] != null && ConnectorI.Attributes["interface"].Value == "Common.Ethernet")
                {
                    // The connector's first child is used as the host parameter set. All the
                    // ParameterId lookups below search its direct children.
                    HostParameterSet = ConnectorI.FirstChild;
                    break;
                }          
            }

            // Inputs and outputs go through the same routine. The IO value chooses which pair of
            // parameter ids (1000/3000 or 2000/4000) is filled.
            SetPortIO(xmlFile, HostParameterSet, IOEnum.Input, variables.Values);
            SetPortIO(xmlFile, HostParameterSet, IOEnum.Output, variables.Values);
            Mapping(NumDoubleoutput, NumDoubleinput, xmlFile, HostParameterSet);

            // Sauvegarde
            xmlFile.Save(outputFileName);
            
        }

        /// <summary>
        /// Writes the sizes and initial values of the four I/O areas into the host parameters,
        /// found by ParameterId. Reader.Count and Reader.Offset must contain every key used here,
        /// or the lookup throws KeyNotFoundException.
        /// </summary>
        private static void Mapping(int NumDoubleoutput, int NumDoubleinput, XmlDocument xmlFile, XmlNode HostParameterSet)
        {
            int NumBitinput;
            int NumBitoutput;
            int NumDatainput;
            int NumDataoutput;
            // A count of 0 is raised to 1 for the size parameters below. A negative count only
            // gains one. The SetInitValue calls further down use the raw counts instead.
            if (Reader.Count["BitInputCount"] > 0)
            {
                NumBitinput = Reader.Count["BitInputCount"];
            }
            else
            {
                NumBitinput = Reader.Count["BitInputCount"] + 1;
            }
            if (Reader.Count["BitOutputCount"] > 0)
            {
                NumBitoutput = Reader.Count["BitOutputCount"];
            }
            else
            {
                NumBitoutput = Reader.Count["BitOutputCount"] + 1;
            }
            if (Reader.Count["NumericInputCount"] > 0)
            {
                NumDatainput = Reader.Count["NumericInputCount"];
            }
            else
            {
                NumDatainput = Reader.Count["NumericInputCount"] + 1;
            }
            if (Reader.Count["NumericOutputCount"] > 0)
            {
                NumDataoutput = Reader.Count["NumericOutputCount"];
            }
            else
            {
                NumDataoutput = Reader.Count["NumericOutputCount"] + 1;
            }
            // Each child is cast to XmlElement, so a comment or text node among the parameters
            // throws InvalidCastException.
            foreach (XmlElement parameter in HostParameterSet.ChildNodes)
            {
                // A parameter without a ParameterId attribute throws NullReferenceException here.
                // Ids not listed in the switch are left untouched.
                string idmapp = parameter.Attributes["ParameterId"].Value;



                switch (idmapp)
                {
                    case "3":
                        // Numeric input size is the count, plus the short counter from Export,
                        // plus the offset. For example, a count of 0 (raised to 1), a counter of 1
                        // and an offset of 2 write "4".
                        SetNodeValue(parameter, (NumDatainput + NumDoubleoutput + Reader.Offset["NumericInputOffset"]).ToString());
                        break;

                    case "4":
                        SetNodeValue(parameter, (NumDataoutput + NumDoubleinput + Reader.Offset["NumericOutputOffset"]).ToString());
                        break;

                    
                    // The bit sizes add only the offset to the adjusted bit count, with no short
                    // counter.
                    case "13":
                        SetNodeValue(parameter, (NumBitinput + Reader.Offset["BitInputOffset"]).ToString());
                        break;

                    case "14":
                        SetNodeValue(parameter, (NumBitoutput + Reader.Offset["BitOutputOffset"]).ToString());
                        break;

                    // These four ids get typed arrays of initial values, sized from the unadjusted
                    // count plus the offset. Ids 3000 and 4000 pass TypeBool to get byte arrays of
                    // bits instead of words.
                    case "1000":
                        SetInitValue(xmlFile, parameter, IOEnum.Input, Reader.Count["NumericInputCount"] + Reader.Offset["NumericInputOffset"]);
                        break;

                    case "2000":
                        SetInitValue(xmlFile, parameter, IOEnum.Output, Reader.Count["NumericOutputCount"] + Reader.Offset["NumericOutputOffset"]);
                        break;

                    case "3000":
                        SetInitValue(xmlFile, parameter, IOEnum.Input, Reader.Count["BitInputCount"] + Reader.Offset["BitInputOffset"], TypeEnum.TypeBool);
                        break;
                    
                    case "4000":
                        SetInitValue(xmlFile, parameter, IOEnum.Output, Reader.Count["BitOutputCount"] + Reader.Offset["BitOutputOffset"], TypeEnum.TypeBool);
                        break;
                }
            }
        }

        /// <summary>
        /// Returns (input count, output count). A variable is counted only if it is TypeShort and
        /// has IOPort &gt;= 0. Memory variables and other types are never counted.
        /// </summary>
        private static Tuple<int, int> Variables_i_or_o(ICollection<Variable> variables)
        {
            // Renvoyer le nombre de variables mappées en entrée puis le nombre de variables mappées en sortie
            int outp = 0;
            int inp = 0;
            foreach (Variable variable in variables)
            {
                if (variable.IO == IOEnum.Input)
                {
                    if (variable.Type == TypeEnum.TypeShort)
                    {
                        if (variable.IOPort >= 0)
                        {
                            inp++;
                        }
                    }
                }
                else if (variable.IO == IOEnum.Output)
                {
                    if (variable.Type == TypeEnum.TypeShort)
                    {
                        if (variable.IOPort >= 0)
                        {
                            outp++;
                        }
                    }
                }
                else
                {
                    //ignore
                }
            }

            return Tuple.Create(inp, outp);
        }

        /// <summary>
        /// Adds one PLCopen variable declaration per selected variable to varNode. Each one is
        /// prepended, so the final order is the reverse of enumeration. For example, a TypeInt
        /// variable named A becomes a variable node named A with type/WORD inside.
        /// </summary>
        private static void AppendVariables(XmlDocument xmlFile, XmlNode varNode, ICollection<Variable> variables, IOEnum IO = IOEnum.Memory)
        {
            foreach (Variable variable in variables)
            {
                // IOEnum.Memory selects every variable whatever its IO. Any other value selects only
                // the variables with that exact IO.
                if (variable.IO == IO || IO == IOEnum.Memory || (variable.IO == IOEnum.Memory && IO == IOEnum.Memory))
                {
                    // The PLCopen tc6_0200 namespace is passed so the new elements share the
                    // template's default namespace and are written without a prefix.
                    XmlElement variableXml = xmlFile.CreateElement("variable", "http://www.plcopen.org/xml/tc6_0200");

                    variableXml.SetAttribute("name", variable.Name);

                    XmlElement varTypeXml = xmlFile.CreateElement("type", "http://www.plcopen.org/xml/tc6_0200");
                    // Uses the type name itself as the element name, such as BOOL or TIME, inside
                    // the type node.
                    XmlElement baseTypeXml = xmlFile.CreateElement(ListeType[variable.Type], "http://www.plcopen.org/xml/tc6_0200");

                    varTypeXml.AppendChild(baseTypeXml);

                    variableXml.AppendChild(varTypeXml);

                    varNode.PrependChild(variableXml);
                }
            }
        }

        /// <summary>
        /// Builds one copy statement per variable with the requested IO. For an input A it writes
        /// "A := FIO.A;" and for an output "FIO.A := A;". Any other IO value matches nothing and
        /// returns only "\n".
        /// </summary>
        private static string STSetIO(ICollection<Variable> variables, IOEnum IO)
        {
            string text = "";

            foreach (Variable variable in variables)
            {
                if (IO == IOEnum.Input && variable.IO == IO)
                {
                    // Si en input, effectue que si variable en IO input
                    text += variable.Name + " := FIO." + variable.Name + ";";

                    // A variable with a negative IOPort still gets its copy line, followed by the
                    // marker comment. For example, an input A with port -1 gives "A :=
                    // FIO.A;//Variable Non Mapper\n".
                    if (variable.IOPort < 0)
                    {
                        text += "//Variable Non Mapper";
                    }

                    text += "\n";
                }
                else if (variable.IO == IO && IO == IOEnum.Output)
                {
                    text += "FIO." + variable.Name + " := " + variable.Name + ";";

                    if (variable.IOPort < 0)
                    {
                        text += "//Variable Non Mapper";
                    }

                    text += "\n";
                }
                else
                {
                    // Ignore
                }
            }

            // The extra newline keeps the text that follows on its own line when Export joins the
            // pieces.
            return (text + "\n");
        }

        /// <summary>
        /// Fills the Mapping child of two host parameters for one direction. Word variables go
        /// under id "&lt;idC&gt;000" (1000 or 2000) and bool variables under "&lt;idW&gt;000" (3000
        /// or 4000). Element names use the same "_x003&lt;id&gt;_000_&lt;index&gt;_0_0" pattern as
        /// SetInitValue, so each mapped entry matches an initial-value entry of its parameter.
        /// </summary>
        private static void SetPortIO(XmlDocument xmlFile, XmlNode HostParameterSet, IOEnum IO, ICollection<Variable> variables)
        {
            var sortedVariables = new List<KeyValuePair<Variable, KeyValuePair<int, int>>>();
            
            // Yields only this direction's variables with IOPort >= 0, ordered by position, with
            // each paired to its (port, bit) pair.
            CreationSortedVariables(IO, variables, sortedVariables);

            string idW = "0";
            string idC = "0";

            // Any IO other than Input or Output leaves both ids "0". No parameter "0000" then
            // matches, so nothing is mapped.
            switch (IO)
            {
                case IOEnum.Input:
                    idW = "3";
                    idC = "1";
                    break;

                case IOEnum.Output:
                    idW = "4";
                    idC = "2";
                    break;
            }
            
            // Input and output mapping  
            foreach (XmlNode parameter in HostParameterSet.ChildNodes)
            {
                // Word mapping has one Element per distinct port, with the FIO variable path as
                // its text.
                if (parameter.Attributes["ParameterId"] != null && parameter.Attributes["ParameterId"].Value == idC + "000")
                {
                    // Find mapping node
                    XmlNode mapping = RechercheMapping(parameter);
                    int currentPort = -1;
                    string currentSubPort = null;
                    XmlElement portTableXml = null;

                    foreach (var variable in sortedVariables)
                    {
                        // A new port element is opened only when the port changes, which relies on
                        // the list being sorted by position.
                        if (variable.Value.Key != currentPort && variable.Key.Type != TypeEnum.TypeBool)
                        {
                            currentPort = variable.Value.Key;
                            
                            portTableXml = xmlFile.CreateElement("Element");
                            currentSubPort = "_x003" + idC + "_000_" + currentPort.ToString()+"_0_0";
                            portTableXml.SetAttribute("name", currentSubPort);
                            mapping.AppendChild(portTableXml);
                        }

                        // If two word variables share a port, the same element is written twice,
                        // so it keeps the name of the later one in sorted order.
                        if (variable.Key.Type != TypeEnum.TypeBool)
                        {
                            portTableXml.InnerText = "Application.FIO." + variable.Key.Name;
                        }
                    }
                }
                else if (parameter.Attributes["ParameterId"] != null && parameter.Attributes["ParameterId"].Value == idW + "000")
                {
                    // RechercheMapping returns null if the parameter has no Mapping child.
                    // AppendChild then throws NullReferenceException as soon as an entry is added.
                    XmlNode mapping = RechercheMapping(parameter);
                    int currentPort = -1;
                    string currentSubPort=null;
                    XmlElement portTableXml = null;

                    foreach (var variable in sortedVariables)
                    {
                        // Bool mapping has one port element per byte. Each bool variable becomes a
                        // child of it, named after its bit.
                        if (variable.Value.Key != currentPort && variable.Key.Type == TypeEnum.TypeBool)
                        {
                            currentPort = variable.Value.Key;
                            
                            portTableXml = xmlFile.CreateElement("Element");
                            currentSubPort = "_x003" + idW + "_000_" + currentPort.ToString()+"_0_0";
                            portTableXml.SetAttribute("name", currentSubPort);
                            mapping.AppendChild(portTableXml);
                        }

                        if (variable.Key.Type == TypeEnum.TypeBool)
                        {
                            XmlElement portXml = xmlFile.CreateElement("Element");
                            // For example, a bool input on IOPort 11 sits at port 1, bit 3, and
                            // gets the name "_x0033_000_1_0_0_3".
                            portXml.SetAttribute("name", currentSubPort +"_"+ variable.Value.Value.ToString());
                            portXml.InnerText = "Application.FIO." + variable.Key.Name;
                            portTableXml.AppendChild(portXml);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Inserts this direction's mapped variables into sortedVariables, which ends up ordered by
        /// the linear position port*8 + bit. Variables with a negative IOPort are left out.
        /// </summary>
        private static void CreationSortedVariables(IOEnum IO, ICollection<Variable> variables, List<KeyValuePair<Variable, KeyValuePair<int, int>>> sortedVariables)
        {
            foreach (Variable variable in variables)
            {
                if (variable.IO == IO)
                {
                    KeyValuePair<int, int> actualPort;
                    if (variable.Type == TypeEnum.TypeBool)
                    {
                        // A bool's IOPort is a bit number, split into byte and bit. For example,
                        // 11 becomes (1, 3), position 11.
                        actualPort = DepartagePort(new KeyValuePair<int, int>(0, variable.IOPort));
                    }
                    else
                    {
                        // A word's IOPort is a port number with bit 0, so port 1 has position 8
                        // and can tie with a bool at bit 8.
                        actualPort = DepartagePort(new KeyValuePair<int, int>(variable.IOPort, 0));
                    }

                    int i = 0;
                    if (variable.IOPort >= 0)
                    {
                        foreach (KeyValuePair<Variable, KeyValuePair<int, int>> element in sortedVariables)
                        {
                            // The list is scanned from the start to find the insertion index. A
                            // bool goes after any entries at the same position, while a non-bool
                            // goes before them, so ties with a word put the word first.
                            if (element.Value.Key * 8 + element.Value.Value > actualPort.Key * 8 + actualPort.Value)
                            {
                                break;
                            }
                            else if (element.Value.Key * 8 + element.Value.Value == actualPort.Key * 8 + actualPort.Value && variable.Type != TypeEnum.TypeBool)
                            {
                                break;
                            }
                            else
                            {
                                i += 1;
                            }
                        }
                        // Insertion keeps the list sorted without a separate sort. Each insert
                        // scans the whole list before it, so the cost grows with the square of the
                        // number of variables.
                        sortedVariables.Insert(i, new KeyValuePair<Variable, KeyValuePair<int, int>>(variable, actualPort));
                    }
                }
            }
        }

        /// <summary>
        /// Writes the text of the parameter's first child named Value. If there is no such child,
        /// nothing is changed.
        /// </summary>
        private static void SetNodeValue(XmlNode Parameter, string Value)
        {
            foreach (XmlNode valueNode in Parameter.ChildNodes)
            {
                if (valueNode.Name == "Value")
                {
                    valueNode.InnerText = Value;
                    break;
                }
            }
        }

        /// <summary>
        /// Declares the parameter's array type and prepends one Value node per array entry, with
        /// every bit set to FALSE. The node names match the "_x003&lt;id&gt;_000_&lt;index&gt;_0_0"
        /// names that SetPortIO writes into the Mapping, for the id chosen here.
        /// </summary>
        private static void SetInitValue(XmlDocument xmlFile, XmlElement Parameter, IOEnum IO, int AssemblySize, TypeEnum Type = TypeEnum.TypeShort)
        {
            // On identifie l'Id de l'assemblée correspondant en fonction de s'il s'agit d'une entrée ou sortie et si variable booleane ou non
            string idW="0";

            // The id follows the same pairs as SetPortIO: 1 and 3 for input words and bits, 2 and
            // 4 for output words and bits. Any other IO keeps "0".
            if (IO == IOEnum.Input)
            {
                if (Type == TypeEnum.TypeBool)
                {
                    idW = "3";
                }
                else
                {
                    idW = "1";
                }
            }
            else if (IO == IOEnum.Output)
            {
                if (Type == TypeEnum.TypeBool)
                {
                    idW = "4";
                }
                else
                {
                    idW = "2";
                }
            }

            // On prend en compte le premier cas, celui des bits
            if (Type == TypeEnum.TypeBool)
            {
                // String définissant le type de la variable
                Parameter.SetAttribute("type", "std:ARRAY[0.." + Decimal.Round(AssemblySize / 8, 0).ToString() + "] OF BYTE");

                // AssemblySize / 8 is integer division, so Decimal.Round changes nothing. The
                // upper bound is AssemblySize / 8 and this loop builds that many plus one bytes.
                // For example, 10 gives ARRAY[0..1] and two bytes, while 16 gives ARRAY[0..2] and
                // three. Looping downward while prepending leaves the bytes in ascending order
                // before any existing children.
                for (int i = Convert.ToInt32(Decimal.Round(AssemblySize / 8, 0)) + 1; i > 0; i--)
                {
                    XmlElement valueXml = xmlFile.CreateElement("Value");
                    string currentSubPort = "_x003" + idW + "_000_" + (i - 1).ToString() +"_0_0";
                    valueXml.SetAttribute("name", currentSubPort);
                    // Input bytes are labelled Coils and output bytes Discrete Inputs. Each byte
                    // gets eight bit Elements.
                    if (IO == IOEnum.Input)
                    {
                        valueXml.SetAttribute("visiblename","Coils[" + (i - 1).ToString() + "]");
                    }
                    else
                    {
                        valueXml.SetAttribute("visiblename", "Discrete Inputs[" + (i - 1).ToString() + "]");
                    }


                    // On initialise tous les bits du port à 0
                    for (int j = 0; j < 8; j++)
                    {
                        var bitValueXml = xmlFile.CreateElement("Element");
                        bitValueXml.SetAttribute("name", currentSubPort +"_"+ j.ToString());
                        bitValueXml.SetAttribute("visiblename", "Bit"+ j.ToString());
                        bitValueXml.InnerText = "FALSE";
                        valueXml.AppendChild(bitValueXml);
                    }

                    // On délaye le port
                    Parameter.PrependChild(valueXml);
                }
            }
            // Deuxième cas, dans le cas de variables non boolean
            else
            {
                // On prend juste assemblySizz -1 car on veut que l'indice soit égal à AssemblySize -1
                if (AssemblySize < 1)
                {
                    // A size of 0 or less still produces a one-word array, ARRAY[0..0].
                    AssemblySize = 1;
                }
                Parameter.SetAttribute("type", "std:ARRAY[0.." + (AssemblySize-1).ToString() + "] OF WORD");

                // Builds entries from the highest index down. Because each one is prepended, they
                // end up in ascending order ahead of the parameter's existing children.
                for (int i = AssemblySize; i > 0; i--)
                {
                    XmlElement valueXml = xmlFile.CreateElement("Value");
                    string currentSubPort = "_x003" + idW + "_000_" + (i - 1).ToString()+"_0_0";
                    valueXml.SetAttribute("name", currentSubPort);
                    // Each word has sixteen bit Elements. Only the visiblename label differs
                    // between input and output.
                    if (IO == IOEnum.Input)
                    {
                        valueXml.SetAttribute("visiblename", "Registres de retenue[" + (i - 1).ToString()+ "]");
                    }
                    else
                    {
                        valueXml.SetAttribute("visiblename", "Registres d’entrée[" + (i - 1).ToString()+ "]");
                    }

                    // On initialise tous les bits du port à 0
                    for (int j = 0; j < 16; j++)
                    {
                        var bitValueXml = xmlFile.CreateElement("Element");
                        bitValueXml.SetAttribute("name", currentSubPort + "_" + j.ToString());
                        bitValueXml.SetAttribute("visiblename", "Bit" + j.ToString());
                        bitValueXml.InnerText = "FALSE";
                        valueXml.AppendChild(bitValueXml);
                    }

                    //On délaye le port
                    Parameter.PrependChild(valueXml);
                }
            }
        }

        /// <summary>
        /// Normalizes a (port, bit) pair so the bit stays below 8, carrying whole bytes into the
        /// port. For example, (0, 19) becomes (1, 11) and then (2, 3). A negative part gives (-1,
        /// -1).
        /// </summary>
        private static KeyValuePair<int, int> DepartagePort(KeyValuePair<int, int> port)
        {
            if (port.Key < 0 || port.Value < 0)
            {
                return (new KeyValuePair<int, int>(-1, -1));
            }

            while (port.Value >= 8)
            {
                port = new KeyValuePair<int, int>(port.Key + 1, port.Value - 8);
            }

            return port;
        }

        /// <summary>
        /// Returns the first direct child named Mapping, or null if there is none.
        /// </summary>
        private static XmlNode RechercheMapping(XmlNode nodeN)
        {
            XmlNode mapping = null;
            foreach (XmlNode node in nodeN.ChildNodes)
            {
                if (node.Name == "Mapping")
                {
                    mapping = node;
                    break;
                }
            }

            return mapping;
        }

        /// <summary>
        /// Replaces each function( call in program with an edge-trigger instance and returns the
        /// new instance names. A call such as "a := RE(x AND (y));" on the first line turns into
        /// "\nRE0(CLK := x AND (y));\na := RE0.Q;" and returns {"RE0"}. The loop ends when no
        /// function( text is left. A nested call inside the argument is handled in a later pass.
        /// </summary>
        private static HashSet<string> TriggerProcess(ref string program, string function)
        {
            var triggers = new HashSet<string>();
            var nTrigger = 0;
            while (program.Contains(function + "("))
            {
                int indexRE = program.IndexOf(function + "(");
                // This is the start of the line holding the call, so the trigger statement can be
                // placed on its own line just before it.
                int indexLastLine = program.LastIndexOf("\n", indexRE);
                // When the call is on the first line, a newline is added in front and the call
                // index is shifted by one to match.
                if (indexLastLine < 0)
                {
                    indexLastLine = 0;
                    indexRE++;
                    program = "\n" + program;
                }
                // blockPrev is the text before that newline. blockTransStartToRE runs from the
                // newline up to the call and keeps the start of the line.
                string blockPrev = program.Substring(0, indexLastLine);
                string blockTransStartToRE = program.Substring(indexLastLine, indexRE - indexLastLine);

                //Parenthèse fermante correspondante au RE
                int nbParenthOuvr = 1;
                // Scans from just after "function(" with a depth of 1, skipping to whichever
                // parenthesis comes first. A '(' raises the depth and a ')' lowers it.
                string textAfterRE = program.Substring(indexRE + function.Length + 1, program.Length - indexRE - function.Length - 1);
                int nbParenthesesAfterREAndBeforeLastParenFerm = indexRE + function.Length + 1;
                // When the loop ends, the scan position is the absolute index just past the
                // matching ')'.
                while (nbParenthOuvr > 0)
                {
                    int idxParenFerm = textAfterRE.IndexOf(')');
                    int idxParenOuvr = textAfterRE.IndexOf('(');
                    if (idxParenFerm >= 0 && (idxParenOuvr < 0 || idxParenOuvr > idxParenFerm))
                    {
                        nbParenthesesAfterREAndBeforeLastParenFerm = nbParenthesesAfterREAndBeforeLastParenFerm + idxParenFerm + 1;
                        textAfterRE = textAfterRE.Substring(idxParenFerm + 1, textAfterRE.Length - idxParenFerm - 1);
                        nbParenthOuvr--;
                    }
                    else if (idxParenOuvr >= 0 && (idxParenFerm < 0 || idxParenFerm > idxParenOuvr))
                    {
                        nbParenthesesAfterREAndBeforeLastParenFerm = nbParenthesesAfterREAndBeforeLastParenFerm + idxParenOuvr + 1;
                        textAfterRE = textAfterRE.Substring(idxParenOuvr + 1, textAfterRE.Length - idxParenOuvr - 1);
                        nbParenthOuvr++;
                    }
                    else
                    {
                        // Depth is still above zero with no parenthesis left, so the call is not
                        // closed and a plain Exception stops the export.
                        throw new Exception();
                    }
                }

                // Rest of the program after the matching ')'. Below, the argument between the
                // parentheses becomes the CLK input, and the call itself is replaced by the
                // instance's Q output.
                string blockEndToLastParen = program.Substring(nbParenthesesAfterREAndBeforeLastParenFerm, program.Length - nbParenthesesAfterREAndBeforeLastParenFerm);

                // Reconstruction du bout de programme avec la variables ajoutée
                program = blockPrev + "\n" + function + nTrigger.ToString() + "(CLK := " + program.Substring(indexRE + function.Length + 1, nbParenthesesAfterREAndBeforeLastParenFerm - indexRE - function.Length - 2) + ");" + blockTransStartToRE + function + nTrigger.ToString() + ".Q" + blockEndToLastParen;

                // The counter and the set are local, so each call of this method numbers from 0.
                triggers.Add(function + nTrigger.ToString());
                nTrigger++;
            }

            return triggers;
        }

        /// <summary>
        /// Declares each trigger name as a variable of derived type R_TRIG for "RE" or F_TRIG for
        /// "FE". Any other function string gets a derived element without a name. Each is prepended
        /// like the other declarations.
        /// </summary>
        private static void AppendTrigger(XmlDocument xmlFile, XmlNode varNode, ICollection<string> triggers, string function)
        {
            foreach (string trigger in triggers)
            {
                XmlElement triggerXml = xmlFile.CreateElement("variable", "http://www.plcopen.org/xml/tc6_0200");

                triggerXml.SetAttribute("name", trigger);

                XmlElement varTypeXml = xmlFile.CreateElement("type", "http://www.plcopen.org/xml/tc6_0200");
                XmlElement baseDerivedXml = xmlFile.CreateElement("derived", "http://www.plcopen.org/xml/tc6_0200");
                if (function == "RE")
                {
                    baseDerivedXml.SetAttribute("name", "R_TRIG");
                }
                else if (function == "FE")
                {
                    baseDerivedXml.SetAttribute("name", "F_TRIG");
                }
                varTypeXml.AppendChild(baseDerivedXml);

                triggerXml.AppendChild(varTypeXml);

                varNode.PrependChild(triggerXml);
            }
        }

        /// <summary>
        /// Declares TON instances named from each timer's Numero, prepending each one, so TON_n_2
        /// ends up above TON_n_1 in the list.
        /// </summary>
        private static void AppendTimer(XmlDocument xmlFile, XmlNode varNode, ICollection<PTimer> timers)
        {
            foreach (PTimer timer in timers)
            {
                // Timers whose T2 key is "inf" are declared as TON_n. All others get TON_n_1 and
                // TON_n_2, the two timers of their code.
                if (timer.T2.Key == "inf")
                {
                    XmlElement timerXml = xmlFile.CreateElement("variable", "http://www.plcopen.org/xml/tc6_0200");

                    timerXml.SetAttribute("name", "TON_" + timer.Numero.ToString());

                    XmlElement varTypeXml = xmlFile.CreateElement("type", "http://www.plcopen.org/xml/tc6_0200");
                    XmlElement baseDerivedXml = xmlFile.CreateElement("derived", "http://www.plcopen.org/xml/tc6_0200");
                    baseDerivedXml.SetAttribute("name", "TON");

                    varTypeXml.AppendChild(baseDerivedXml);

                    timerXml.AppendChild(varTypeXml);

                    varNode.PrependChild(timerXml);
                }
                else
                {
                    for (int i = 1; i < 3; i++)
                    {
                        XmlElement timerXml = xmlFile.CreateElement("variable", "http://www.plcopen.org/xml/tc6_0200");

                        timerXml.SetAttribute("name", "TON_" + timer.Numero.ToString() + "_" + i.ToString());

                        XmlElement varTypeXml = xmlFile.CreateElement("type", "http://www.plcopen.org/xml/tc6_0200");
                        XmlElement baseDerivedXml = xmlFile.CreateElement("derived", "http://www.plcopen.org/xml/tc6_0200");
                        baseDerivedXml.SetAttribute("name", "TON");

                        varTypeXml.AppendChild(baseDerivedXml);

                        timerXml.AppendChild(varTypeXml);

                        varNode.PrependChild(timerXml);
                    }
                }
            }
        }
    }
}
