/*
 * Builds a PLCopen XML project from an embedded template, a list of variables, a list of timers
 * and a Structured Text program, and saves it to the given path. Export drives everything in a
 * fixed order: it stamps the header, rewrites RE(...) and FE(...) calls in the program into
 * trigger instances, declares I/O variables in the FIO global list and every variable, timer and
 * trigger in the PLC_PRG locals, then wraps the program with copy statements between the locals
 * and FIO. Finally it maps I/O variables onto module words and bits through SetPortIO, and sizes
 * the module's input and output assemblies from the highest word used, with SetNodeValue and
 * SetInitValue filling the matching parameters.
 */
using System;
using System.Xml;
using System.Collections;
using System.Collections.Generic;
using Type;
using SFCtoST;
using LanguageClass;

namespace ExportPlcOpen
{
    /// <summary>
    /// Holds no state besides the read-only ListeType table, so each Export call starts again from
    /// a fresh parse of the template.
    /// </summary>
    public static class ExportPlcOpen
    {

        /// <summary>
        /// Maps each variable type to the element name written under a variable's type node; short,
        /// int and double all become WORD. The AppendVariables methods look types up with the
        /// indexer, so a type missing from this table makes Export throw KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<Type.TypeEnum, string> ListeType = new Dictionary<Type.TypeEnum, string>()
        {
            { TypeEnum.TypeBool, "BOOL" },
            { TypeEnum.TypeShort, "WORD" },
            { TypeEnum.TypeInt, "WORD" },
            { TypeEnum.TypeDouble, "WORD" },
            { TypeEnum.TypeTime, "TIME" }
        };

        /// <summary>
        /// outputFileName is used twice: as the project name in contentHeader and as the save path.
        /// program is the ST body; its trigger calls are rewritten before it is stored. Nothing is
        /// written until the final Save, so an exception raised above it means this call saves
        /// nothing.
        /// </summary>
        public static void Export(ICollection<Variable> variables, ICollection<PTimer> timers, string outputFileName, string program)
        {
            //Chargement du modèle
            XmlDocument _document = new XmlDocument();
            _document.LoadXml(Properties.Resources.modele_plcopen);
            // All later edits go to this copy, so the parsed template in _document stays as
            // loaded.
            XmlDocument Document = (XmlDocument)_document.Clone();

            // Header : mise à jour de la date 
            XmlAttribute dateCreationNode = Document.GetElementsByTagName("fileHeader")[0].Attributes["creationDateTime"];
            // The custom format writes local time with a literal T and no time zone offset.
            dateCreationNode.InnerText = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");

            XmlNodeList nodeList = Document.GetElementsByTagName("contentHeader");
            XmlAttribute dateModificationNode = nodeList[0].Attributes["modificationDateTime"];
            dateModificationNode.InnerText = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
            // The template must hold at least one contentHeader with a name attribute, otherwise
            // this indexing throws.
            nodeList[0].Attributes["name"].InnerText = outputFileName;

            // noeud globalVar pour input/output
            XmlNodeList globalVarsNodeList = Document.GetElementsByTagName("globalVars");
            XmlNode globalVarsNode = null;
            foreach (XmlNode node in globalVarsNodeList)
            {
                // The loop does not stop at a match, so if several globalVars are named FIO the
                // last one is used.
                if (node.Attributes["name"] != null && node.Attributes["name"].Value == "FIO")
                {
                    globalVarsNode = node;
                }
            }

            // noeud localVar et ST pour variables internes
            XmlNodeList pouNodeList = Document.GetElementsByTagName("pou");
            XmlNode localVarsNode = null;
            XmlNode STnode = null;
            foreach (XmlNode node in pouNodeList)
            {
                if (node.Attributes["name"] != null && node.Attributes["name"].Value == "PLC_PRG")
                {
                    // The indexers return the first child element with that name, so the
                    // template's PLC_PRG must contain interface/localVars and body/ST/xhtml;
                    // STnode is where the program text ends up.
                    localVarsNode = node["interface"]["localVars"];
                    STnode = node["body"]["ST"]["xhtml"];
                }
            }

            // Triggers
            HashSet<string> risingEdge = TriggerProcess(ref program, "RE");
            HashSet<string> fallingEdge = TriggerProcess(ref program, "FE");
            
            // Ajouter variables et blocs 
            AppendVariables(Document, globalVarsNode, variables, IOEnum.Input);
            AppendVariables(Document, globalVarsNode, variables, IOEnum.Output);
            AppendTimer(Document, localVarsNode, timers);
            AppendTrigger(Document, localVarsNode, risingEdge, "RE");
            AppendTrigger(Document, localVarsNode, fallingEdge, "FE");
            // Every variable, I/O or not, is also declared locally in PLC_PRG; the ST prologue and
            // epilogue built next copy between these locals and their FIO counterparts.
            AppendVariables(Document, localVarsNode, variables);

            // Ajout de la lecture des entrées et écriture des sorties
            program = STSetIO(variables, IOEnum.Input) + program + STSetIO(variables, IOEnum.Output);

            // Mettre à jour le programme ST
            STnode.InnerText = program;

            // Récupération du module
            XmlNodeList connectorsNodeList = Document.GetElementsByTagName("Connector");
            XmlNode HostParameterSet = null;
            foreach (XmlNode node in connectorsNodeList)
            {
                // Only a connector with moduleType 115 on the Common.Ethernet interface is taken,
                // and its first child is treated as the host parameter set; if none matches,
                // HostParameterSet stays null.
                if (node.Name == "Connector" &&
                    node.Attributes["moduleType"] != null &&
                    node.Attributes["moduleType"].Value == "115" &&
                    node.Attributes["interface"] != null &&
                    node.Attributes["interface"].Value == "Common.Ethernet")
                {
                    HostParameterSet = node.FirstChild;
                    break;
                }
            }

            // Change les paramètres du module pour connecter les bonnes entrées/sorties du module à celles du plc      
            int assemblySizeIn = SetPortIO(Document, HostParameterSet, IOEnum.Input, variables);
            int assemblySizeOut = SetPortIO(Document, HostParameterSet, IOEnum.Output, variables);

            // certains ethernet bridges requierent un minimum de 2 mots par assembly
            if(assemblySizeIn < 2)
            {
                assemblySizeIn = 2;
            }
            if (assemblySizeOut < 2)
            {
                assemblySizeOut = 2;
            }

            // Parameters 3 and 4 receive the assembly sizes as text, while 1000 and 2000 receive
            // one Value element per word; these ids pair with the Param + "000" lookup in
            // SetPortIO.
            foreach (XmlElement node in HostParameterSet.ChildNodes)
            {
                if (node.Attributes["ParameterId"] != null && node.Attributes["ParameterId"].Value == "3")
                {
                    SetNodeValue(node, assemblySizeIn.ToString());
                }
                if (node.Attributes["ParameterId"] != null && node.Attributes["ParameterId"].Value == "4")
                {
                    SetNodeValue(node, assemblySizeOut.ToString());
                }
                if (node.Attributes["ParameterId"] != null && node.Attributes["ParameterId"].Value == "1000")
                {
                    // Runs after SetPortIO has added Mapping entries under the same parameter, and
                    // prepends its Value elements in front of them.
                    SetInitValue(Document, node, IOEnum.Input, assemblySizeIn);

                }
                if (node.Attributes["ParameterId"] != null && node.Attributes["ParameterId"].Value == "2000")
                {
                    SetInitValue(Document, node, IOEnum.Output, assemblySizeOut);
                }
            }

            // Sauvegarder le fichier
            Document.Save(outputFileName);
        }

        /// <summary>
        /// Rewrites every call function(arg) in program into an instance call placed on a new line
        /// before the line holding it, and replaces the call itself by the instance's Q output. For
        /// "x := RE(a);" no newline precedes the call, so "\n" is prepended and index moves from 5
        /// to 6; the argument scan stops after "a)", giving "\nRE0(CLK := a);\nx := RE0.Q;".
        /// Returns the instance names created, numbered from 0.
        /// </summary>
        private static HashSet<string> TriggerProcess(ref string program, string function)
        {
            HashSet<string> triggers = new HashSet<string>();
            int numero = 0;

            // Each pass removes one occurrence of function + "(", because the replacement names
            // carry a number before the parenthesis, so the loop ends once none remain.
            while (program.Contains(function + "("))
            {
                // Trouver l'index de la variable dans le programme
                int index = program.IndexOf(function + "(");

                // Check s'il y a au moins un retour à la ligne précédent l'entrée
                int indexLigne = program.LastIndexOf("\n", index);

                // With no preceding newline, one is inserted at the front; index is shifted by one
                // to keep pointing at the same call, and program1 becomes empty.
                if (indexLigne < 0)
                {
                    indexLigne = 0;
                    index++;

                    program = "\n" + program;
                }

                //Récupération de la partie du programme précédente l'entrée
                string program1 = program.Substring(0, indexLigne);

                // Récupération de la ligne correspondant au trigger
                string ligneTon1 = program.Substring(indexLigne, index - indexLigne);

                // Récupération de la variable liée
                int par = 1;
                // The scan starts just after the opening parenthesis with one level open; par
                // counts unmatched parentheses, and indexTon2 tracks the absolute position in
                // program as ligneTon2 is cut down.
                string ligneTon2 = program.Substring(index + function.Length + 1);
                // indexTon2 ends just past the matching closing parenthesis; the rebuilt program
                // takes the argument as the text from the opening parenthesis up to one character
                // before that point, leaving out the closing one, and resumes with program2 from
                // there, while ligneTon1 keeps the start of the line up to the call.
                int indexTon2 = index + function.Length + 1;

                while (par > 0)
                {
                    int parClose = ligneTon2.IndexOf(')');
                    int parOpen = ligneTon2.IndexOf('(');

                    // Whichever parenthesis comes first is consumed: a closing one lowers the
                    // depth, an opening one raises it, so nested calls are taken whole, e.g.
                    // RE(f(a)) yields the argument "f(a)".
                    if (parClose >= 0 && (parOpen < 0 || parOpen > parClose))
                    {
                        indexTon2 += parClose + 1;
                        ligneTon2 = ligneTon2.Substring(parClose + 1);
                        par--;
                    }
                    else if (parOpen >= 0 && (parClose < 0 || parClose > parOpen))
                    {
                        indexTon2 += parOpen + 1;
                        ligneTon2 = ligneTon2.Substring(parOpen + 1);
                        par++;
                    }
                    else
                    {
                        // Reached only when neither parenthesis remains in the rest of the text,
                        // i.e. the call is never closed; the exception stops the whole export.
                        throw new Exception();
                    }
                }

                // Récupération de la suite du programme
                string program2 = program.Substring(indexTon2);

                // Mise à jour du programme
                program =
                    program1 +"\n" + function + numero.ToString() + "(CLK := " + program.Substring(index + function.Length + 1, indexTon2 - index - function.Length - 2) + ");" + ligneTon1  + function + numero.ToString() + ".Q" + program2;

                // Names are built from function and numero, so RE and FE instances are numbered
                // independently, e.g. RE0, RE1 and FE0.
                triggers.Add(function + numero.ToString());
                numero++;
            }
            return triggers;
        }

        /// <summary>
        /// Declares each trigger name as a variable of derived type R_TRIG for "RE" or F_TRIG for
        /// "FE"; any other function value leaves the derived element without a name. Elements are
        /// created in the tc6_0200 namespace so they match the template's default namespace.
        /// </summary>
        private static void AppendTrigger(XmlDocument xmlFile, XmlNode varNode, ICollection<string> triggers, string function)
        {
            foreach (string trigger in triggers)
            {
                XmlElement variable = xmlFile.CreateElement("variable", "http://www.plcopen.org/xml/tc6_0200");
                variable.SetAttribute("name", trigger);

                XmlElement type = xmlFile.CreateElement("type", "http://www.plcopen.org/xml/tc6_0200");

                XmlElement derived = xmlFile.CreateElement("derived", "http://www.plcopen.org/xml/tc6_0200");

                if(function == "RE")
                {
                    derived.SetAttribute("name", "R_TRIG");
                }
                else if (function == "FE")
                {
                    derived.SetAttribute("name", "F_TRIG");
                }

                type.AppendChild(derived);

                variable.AppendChild(type);

                varNode.PrependChild(variable);
            }
        }

        /// <summary>
        /// Declares TON function block instances for the timers, named from each timer's Numero.
        /// </summary>
        private static void AppendTimer(XmlDocument xmlFile, XmlNode varNode, ICollection<PTimer> timers)
        {
            foreach (var timer in timers)
            {
                // A timer whose T2 key is "inf" gets a single instance, named without suffix, e.g.
                // TON_3.
                if(timer.T2.Key == "inf")
                {
                    XmlElement variableTON = xmlFile.CreateElement("variable", "http://www.plcopen.org/xml/tc6_0200");
                    variableTON.SetAttribute("name", "TON_" + timer.Numero.ToString());

                    XmlElement typeTON = xmlFile.CreateElement("type", "http://www.plcopen.org/xml/tc6_0200");

                    XmlElement listTON = xmlFile.CreateElement("derived", "http://www.plcopen.org/xml/tc6_0200");
                    listTON.SetAttribute("name", "TON");

                    typeTON.AppendChild(listTON);

                    variableTON.AppendChild(typeTON);

                    varNode.PrependChild(variableTON);
                }
                else
                {
                    // A timer whose T2 key is not "inf" gets the two instances of its code,
                    // named with the suffixes "_1" and "_2".
                    for (int i = 1; i < 3; i++)
                    {
                        XmlElement variableTON = xmlFile.CreateElement("variable", "http://www.plcopen.org/xml/tc6_0200");
                        variableTON.SetAttribute("name", "TON_" + timer.Numero.ToString() + "_" + i.ToString());

                        XmlElement typeTON = xmlFile.CreateElement("type", "http://www.plcopen.org/xml/tc6_0200");

                        XmlElement listTON = xmlFile.CreateElement("derived", "http://www.plcopen.org/xml/tc6_0200");
                        listTON.SetAttribute("name", "TON");
                    listTON.SetAttribute("name", "TON");

                        typeTON.AppendChild(listTON);

                        variableTON.AppendChild(typeTON);

                        varNode.PrependChild(variableTON);
                    }
                }
                
            }
        }

        /// <summary>
        /// Declares only the variables whose IO equals the given direction, with the type element
        /// named from ListeType; e.g. a TypeBool variable x becomes a variable named x with a BOOL
        /// child under type. AlternativeName is the declared name here and in the ST copy lines.
        /// </summary>
        private static void AppendVariables(XmlDocument xmlFile, XmlNode varNode, ICollection<Variable> variables, IOEnum IO)
        {
            foreach (Variable variable in variables)
            {
                if (variable.IO == IO)
                {
                    XmlElement varName = xmlFile.CreateElement("variable", "http://www.plcopen.org/xml/tc6_0200");
                    varName.SetAttribute("name", variable.AlternativeName);

                    XmlElement varType = xmlFile.CreateElement("type", "http://www.plcopen.org/xml/tc6_0200");

                    XmlElement listType = xmlFile.CreateElement(ListeType[variable.Type], "http://www.plcopen.org/xml/tc6_0200");


                    varType.AppendChild(listType);

                    varName.AppendChild(varType);

                    varNode.PrependChild(varName);
                }
            }
        }

        /// <summary>
        /// Same declaration as the filtered overload but for every variable regardless of IO;
        /// Export calls it for the PLC_PRG locals.
        /// </summary>
        private static void AppendVariables(XmlDocument xmlFile, XmlNode varNode, ICollection<Variable> variables)
        {
            foreach (Variable variable in variables)
            {
                XmlElement varName = xmlFile.CreateElement("variable", "http://www.plcopen.org/xml/tc6_0200");
                varName.SetAttribute("name", variable.AlternativeName);

                XmlElement varType = xmlFile.CreateElement("type", "http://www.plcopen.org/xml/tc6_0200");

                XmlElement listType = xmlFile.CreateElement(ListeType[variable.Type], "http://www.plcopen.org/xml/tc6_0200");

                varType.AppendChild(listType);

                varName.AppendChild(varType);

                varNode.PrependChild(varName);
            }
        }

        /// <summary>
        /// Builds one assignment per variable of the given direction: inputs read from FIO into the
        /// local, e.g. "a := FIO.a;", outputs write the local back, e.g. "FIO.b := b;". A trailing
        /// newline separates the block from the program; with no matching variable, or any other IO
        /// value, the result is just "\n".
        /// </summary>
        private static string STSetIO(ICollection<Variable> variables, IOEnum IO)
        {
            string program = "";
            foreach (Variable variable in variables)
            {
                if (IO == IOEnum.Input && variable.IO == IO)
                {
                    program += variable.AlternativeName + " := FIO." + variable.AlternativeName + ";\n";

                }
                else if (variable.IO == IO && IO == IOEnum.Output)
                {
                    program += "FIO." + variable.AlternativeName + " := " + variable.AlternativeName + ";\n";

                }
            }
            return program + "\n";
        }

        /// <summary>
        /// Maps the variables of one direction onto the module's words for parameter Param + "000".
        /// A non-bool variable occupies the whole word IOPort, a bool the bit IOPort counted from
        /// bit 0 of word 0, normalized by SetPort; variables with a negative IOPort are left out.
        /// </summary>
        private static int SetPortIO(XmlDocument xmlFile, XmlNode HostParameterSet, IOEnum IO, ICollection<Variable> variables)
        {
            List<KeyValuePair<Variable, KeyValuePair<int, int>>> portList = new List<KeyValuePair<Variable, KeyValuePair<int, int>>>();

            foreach (Variable variable in variables)
            {
                if (variable.IO == IO)
                {
                    KeyValuePair<int, int> port;
                    if (variable.Type != TypeEnum.TypeBool)
                    {
                        port = SetPort(new KeyValuePair<int, int>(variable.IOPort, 0));
                    }
                    else
                    {
                        port = SetPort(new KeyValuePair<int, int>(0, variable.IOPort));
                    }
                    int i = 0;
                    if (variable.IOPort >= 0)
                    {
                        foreach (var variablePort in portList)
                        {
                            // Insertion sort on the linear bit position word * 16 + bit: an entry
                            // goes before the first one with a larger position, a non-bool also
                            // before one with an equal position, while a bool goes after its
                            // equals. Bools on ports 17 and 3 and a word on port 1 give bit (0,3),
                            // then word (1,0) at position 16, then bit (1,1) at 17.
                            if (variablePort.Value.Key * 16 + variablePort.Value.Value > port.Key * 16 + port.Value)
                            {
                                break;
                            }
                            else if (variablePort.Value.Key * 16 + variablePort.Value.Value == port.Key * 16 + port.Value && variable.Type != TypeEnum.TypeBool)
                            {
                                break;
                            }
                            i++;
                        }
                        portList.Insert(i, new KeyValuePair<Variable, KeyValuePair<int, int>>(variable, port));
                    }
                }
            }

            string Param;
            // Param selects the ids: 1 for inputs, 2 for outputs, 0 otherwise, giving parameter
            // 1000 or 2000 here and the name prefixes built below.
            if (IO == IOEnum.Input)
            {
                Param = "1";
            }
            else if (IO == IOEnum.Output)
            {
                Param = "2";
            }
            else
            {
                Param = "0";
            }

            foreach (XmlNode parameter in HostParameterSet.ChildNodes)
            {
                if (parameter.Attributes["ParameterId"] != null && parameter.Attributes["ParameterId"].Value == Param + "000")
                {
                    XmlNode Mapping = null;
                    foreach (XmlNode map in parameter.ChildNodes)
                    {
                        if (map.Name == "Mapping")
                        {
                            Mapping = map;
                            break;
                        }
                    }

                    // Because portList is sorted, entries of the same word are adjacent, so a new
                    // Element is opened only when the word index changes, and currentWord ends at
                    // the highest word.
                    int currentWord = -1;
                    string currentWord_str = null;
                    XmlElement word = null;

                    foreach (var variablePort in portList)
                    {
                        if (variablePort.Value.Key != currentWord)
                        {
                            currentWord = variablePort.Value.Key;
                            word = xmlFile.CreateElement("Element");
                            // E.g. input word 2 gives "_x0031_000_2_0_0" and its bit 5
                            // "_x0031_000_2_0_0_5"; SetInitValue builds the same names for its
                            // Value and Element nodes.
                            currentWord_str = "_x003" + Param + "_000_" + currentWord.ToString() + "_0_0";
                            word.SetAttribute("name", currentWord_str);
                            Mapping.AppendChild(word);
                        }

                        // A non-bool variable's path becomes the word's text, while a bool adds
                        // one child Element for its bit under the word.
                        if (variablePort.Key.Type != TypeEnum.TypeBool)
                        {
                            word.InnerText = "Application.FIO." + variablePort.Key.AlternativeName;
                        }
                        else
                        {
                            XmlElement bitVar = xmlFile.CreateElement("Element");
                            bitVar.SetAttribute("name", currentWord_str + "_" + variablePort.Value.Value.ToString());
                            bitVar.InnerText = "Application.FIO." + variablePort.Key.AlternativeName;

                            word.AppendChild(bitVar);
                        }
                    }
                    // Only the first parameter with a matching id is filled.
                    return currentWord + 1;
                }
            }
            return -1;
        }

        /// <summary>
        /// Sets the text of the first child named Value; with no such child nothing changes.
        /// </summary>
        private static void SetNodeValue(XmlNode Parameter, string Value)
        {
            foreach (XmlNode Node in Parameter.ChildNodes)
            {
                if (Node.Name == "Value")
                {
                    Node.InnerText = Value;
                    break;
                }
            }
        }

        /// <summary>
        /// Declares the parameter as an array of AssemblySize words, e.g. size 2 gives
        /// "std:ARRAY[0..1] OF WORD", and adds one Value per word holding 16 Element bits, all
        /// FALSE. Visible names use the current language's input or output text with the index in
        /// brackets.
        /// </summary>
        private static void SetInitValue(XmlDocument xmlFile, XmlElement Parameter, IOEnum IO, int AssemblySize)
        {
            string Param;
            if (IO == IOEnum.Input)
            {
                Param = "1";
            }
            else if (IO == IOEnum.Output)
            {
                Param = "2";
            }
            else
            {
                Param = "0";
            }

            Parameter.SetAttribute("type", "std:ARRAY[0.." + (AssemblySize - 1).ToString() + "] OF WORD");

            for (int i = 0; i < AssemblySize; i++)
            {
                XmlElement Word = xmlFile.CreateElement("Value");

                string currentWord_str = "_x003" + Param + "_000_" + i.ToString() + "_0_0";
                Word.SetAttribute("name", currentWord_str);
                if (IO == IOEnum.Input)
                {
                    Word.SetAttribute("visiblename", Language.CurrentLanguage.ToString(TextEnum.Input) + "[" + i.ToString() + "]");
                }
                else
                {
                    Word.SetAttribute("visiblename", Language.CurrentLanguage.ToString(TextEnum.Output) + "[" + i.ToString() + "]");
                }

                for (int j = 0; j < 16; j++)
                {
                    XmlElement Bit = xmlFile.CreateElement("Element");
                    Bit.SetAttribute("name", currentWord_str + "_" + j.ToString());
                    Bit.SetAttribute("visiblename", "Bit" + j.ToString());

                    Bit.InnerText = "FALSE";

                    Word.AppendChild(Bit);
                }
                // Prepending inside an ascending loop puts the words in descending order, e.g. for
                // size 2 the Value for word 1 comes before word 0, both ahead of the existing
                // children.
                Parameter.PrependChild(Word);
            }
        }

        /// <summary>
        /// Normalizes a (word, bit) pair so the bit lies in 0..15, carrying each group of 16 into
        /// the word: (0, 37) becomes (1, 21) then (2, 5). A negative word or bit gives (-1, -1).
        /// </summary>
        private static KeyValuePair<int, int> SetPort(KeyValuePair<int, int> port)
        {
            if (port.Key < 0 || port.Value < 0)
            {
                return new KeyValuePair<int, int>(-1, -1);
            }

            while (port.Value >= 16)
            {
                port = new KeyValuePair<int, int>(port.Key + 1, port.Value - 16);
            }
            return port;
        }
    }
}
