/*
 * Reads a solver solution file, collects its Known and Unknown Boolean symbols, and turns its
 * assignments into an ordered block of assignment code. Read must run before GetCode, because Read
 * fills both the parse tree and the variable table that GetCode uses. Parse splits the text on
 * ":=", ";" and line breaks inside tagged sections. Read then walks the SYMBOLS section, and
 * GetCode walks the assignments.
 */
using System.Collections.Generic;
using Type;
using ParserClass;
using System;
using System.Linq;
using System.IO;


namespace Bess
{
    public class ReadSolution
    {
        /// <summary>
        /// Variable table keyed by symbol name, stored by Read and used by GetCode.
        /// </summary>
        Dictionary<string, Variable> variables;
        /// <summary>
        /// Parse tree of the last file read, stored by Parse.
        /// </summary>
        KeyValuePair<OperatorEnum, object> parseFile;
        public Dictionary<string, Variable> Read(string filePath)
        {
            var solution = File.ReadAllText(filePath);
            // A local table is filled and copied to the field only at the end, so an exception
            // during the read leaves the field unchanged.
            Dictionary<string, Variable> variables = new Dictionary<string, Variable>();
            //funcion que parse
            Parse(solution);

            //recolecta todos los símbolos
            var symbols = Parser<OperatorEnum>.GetCategory(OperatorEnum.SYMBOLS, parseFile);

            foreach (KeyValuePair<OperatorEnum, object> symbol in symbols) //evalua cada símbolo del bloque
            {
                var symbolLine = Parser<OperatorEnum>.GetCategory(OperatorEnum.endLine, symbol);
                foreach (var line in symbolLine) // estudia la línea del símbolo
                {
                    // Each symbol line is cast to a list whose first element holds the line's
                    // text, such as "a : Known".
                    string variable = (string)((List<KeyValuePair<OperatorEnum, object>>)line)[0].Value;

                    // Lines with neither marker stay Bound and are not added.
                    IOEnum tipo = IOEnum.Bound;
                    if (variable.Contains(": Known"))
                    {
                        tipo = IOEnum.Knows;
                    }
                    else if (variable.Contains(": Unknown"))
                    {
                        tipo = IOEnum.Unknown;
                    }
                    if (tipo == IOEnum.Knows || tipo == IOEnum.Unknown)
                    {
                        // The name is the text before the first colon with all spaces removed, so
                        // "GT 1p : Known" becomes GT1p. A repeated name makes Add throw.
                        string name = variable.Substring(0, variable.IndexOf(":")).Replace(" ", "");
                        variables.Add(name, new Variable(name, TypeEnum.TypeBool, tipo));
                    }
                }
            }

            this.variables = variables;
            return variables;
        }
        /// <summary>
        /// Builds the code in four groups: initial-condition assignments, init guards for GT...p
        /// variables, the remaining assignments, and finally GT...p updates from their GT partners.
        /// </summary>
        public string GetCode(Dictionary<string, List<HashSet<string>>> FTXinitSteps)
        {
            string code = "";
            HashSet<string> xs = new HashSet<string>();

            foreach(string vari in this.variables.Keys)
            {
                if (vari.StartsWith("End_T"))
                {
                    // The id is what follows the five-character End_T prefix, so End_T3 gives 3,
                    // which is kept when FTXinitSteps has the key X3.
                    string id = vari.Substring(5, vari.Length - 5);
                    if (this.variables.ContainsKey("End_T" + id) && FTXinitSteps.ContainsKey("X" + id))
                    {
                        xs.Add(id);
                    }
                }
            }
            var assignations = Parser<OperatorEnum>.GetCategory(OperatorEnum.assignment, parseFile);
            //--------------------------
            foreach (List<KeyValuePair<OperatorEnum, object>> assignation in assignations)
            {
                // Each assignment is cast to a list with the left side at index 0 and the right
                // side at index 1.
                string left = (string)assignation[0].Value;
                string right = (string)assignation[1].Value;
                if (left.StartsWith("#IC_T"))
                {
                    // The leading # is stripped, so #IC_T1 := a becomes IC_T1 := a;.
                    code += left.Substring(1) + " := " + right + ";\n";
                }
            }
            //--------------------------
            code += "\n";
            foreach (var vari in variables.Keys)
            {
                // For GT1p, the line is GT1p := GT1p OR init; when GT1pi exists, and GT1p := GT1p
                // AND NOT init; otherwise.
                if (vari.StartsWith("GT") && vari.EndsWith("p"))
                {
                    if (variables.ContainsKey(vari + "i"))
                    {
                        code += vari + " := " + vari + " OR init;\n";
                    }
                    else
                    {
                        code += vari + " := " + vari + " AND NOT init;\n";
                    }

                }
            }
            //--------------------------
            code += "\n";
            foreach (List<KeyValuePair<OperatorEnum, object>> assignation in assignations)
            {
                string left = (string)assignation[0].Value;
                string right = (string)assignation[1].Value;

                if (left.StartsWith("AUT_T"))
                {
                    // AUT_T right sides are forced false while init holds.
                    right = "(" + right + ") AND NOT init";
                }
                // #IC_T assignments were already written in the first group.
                if (!left.StartsWith("#IC_T"))
                {
                    code += left + " := " + right + ";\n";
                }
            }
            //--------------------------
            code += "\n";
            foreach (var vari in variables.Keys)
            {
                // For GT1 with GT1p present, this adds GT1p := GT1; after all other assignments,
                // so the p variable takes the new value last.
                if (vari.StartsWith("GT") && !vari.EndsWith("p") && variables.ContainsKey(vari + "p"))
                {
                    code += vari + "p" + " := " + vari + ";\n";
                }
            }
            return code;
        }
        //--------------------------------------------------------------
        private void Parse(string solution)
        {
            // Text matching no separator or framing falls into the other category.
            Parser<OperatorEnum> parser = new Parser<OperatorEnum>(OperatorEnum.other);

            parser.AddSeparator(OperatorEnum.assignment, ":=");
            parser.AddSeparator(OperatorEnum.endLine, ";");
            parser.AddSeparator(OperatorEnum.lineBreak, "\n");

            parser.AddFraming(OperatorEnum.PROBLEM, "<PROBLEM>", "</PROBLEM>");
            parser.AddFraming(OperatorEnum.SYMBOLS, "<SYMBOLS>", "</SYMBOLS>");
            parser.AddFraming(OperatorEnum.ALIASES, "<ALIASES>", "</ALIASES>");
            parser.AddFraming(OperatorEnum.REQUIREMENTS, "<REQUIREMENTS>", "</REQUIREMENTS>");
            parser.AddFraming(OperatorEnum.ASSUMPTIONS, "<ASSUMPTIONS>", "</ASSUMPTIONS>");
            parser.AddFraming(OperatorEnum.PRIORITIES, "<PRIORITIES>", "</PRIORITIES>");
            parser.AddFraming(OperatorEnum.OPTIMUM_CRITERIA, "<OPTIMUM CRITERIA>", "</OPTIMUM CRITERIA>");

            parser.AddBlank("\r");

            parseFile = parser.Parse(solution);
        }
        //--------------------------------------------------------------
        enum OperatorEnum
        {
            PROBLEM,
            SYMBOLS,
            ALIASES,
            REQUIREMENTS,
            ASSUMPTIONS,
            PRIORITIES,
            OPTIMUM_CRITERIA,
            endLine,
            lineBreak,
            assignment,
            Known,
            Unknown,
            other
        }
    }
}
