/*
 * Writes a JSON file that sorts the variable names gathered by GetVariable into five arrays:
 * entrees, internes, initialisations, sorties and observations. Export reads
 * getVariable.variables, so GetVariable.Get must have run first. The sets are filled in a fixed
 * order because sorties leaves out names already placed in internes. Each array is rendered by
 * SetArray, and the arrays are joined by hand into one text.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SFCtoST
{
    public static class ExportJsonVar
    {
        public static void Export(string outputFileName, GetVariable getVariable)
        {
            string txt = "{\n";

            HashSet<string> entrees = new HashSet<string>();
            foreach (var variable in getVariable.variables.dctInputs.Values)
            {
                entrees.Add(variable.AlternativeName);
            }


            // Transition names and edge names not ending in "p" form internes; edge names ending
            // in "p" go to sorties below instead.
            HashSet<string> internes = new HashSet<string>();
            foreach (var variable in getVariable.variables.dctTransitions.Values)
            {
                internes.Add(variable.Name);
            }
            foreach (var varible in getVariable.variables.dctEdges.Values)
            {
                if (!varible.Name.EndsWith("p"))
                    internes.Add(varible.Name);
            }


            HashSet<string> initialisations = new HashSet<string>();
            foreach (var variable in getVariable.variables.dctBooleans.Values)
            {
                if (variable.IO == Type.IOEnum.Initial)
                    initialisations.Add(variable.Name);
            }


            // Built after internes because Get adds every transition to dctBooleans; without the
            // internes check, transition names would also land in sorties.
            HashSet<string> sorties = new HashSet<string>();
            foreach (var variable in getVariable.variables.dctBooleans.Values)
            {
                if (variable.IO != Type.IOEnum.Initial
                    && !internes.Contains(variable.Name))
                    sorties.Add(variable.Name);
            }
            foreach (var variable in getVariable.variables.dctSteps.Values)
            {
                sorties.Add(variable.Name);
            }
            foreach (var variable in getVariable.variables.dctEdges.Values)
            {
                if (variable.Name.EndsWith("p"))
                    sorties.Add(variable.Name);
            }
            foreach (var variable in getVariable.variables.dctOutputs.Values)
            {
                sorties.Add(variable.Name);
            }


            // Output names appear both here and in sorties.
            HashSet<string> observations = new HashSet<string>();
            foreach (var variable in getVariable.variables.dctOutputs.Values)
            {
                observations.Add(variable.Name);
            }


            txt += "    " + SetArray("entrees", entrees) + ",\n";
            txt += "    " + SetArray("internes", internes) + ",\n";
            txt += "    " + SetArray("initialisations", initialisations) + ",\n";
            txt += "    " + SetArray("sorties", sorties) + ",\n";
            txt += "    " + SetArray("observations", observations) + "\n";
            txt += "}";

            File.WriteAllText(outputFileName, txt);
        }

        /// <summary>
        /// Renders one key and its array. For example, header "entrees" with {"a", "b"} gives
        /// "entrees" : ["a", "b"]; the Substring drops the trailing comma and space, and an empty
        /// set gives "entrees" : [ ]. Items follow the set's enumeration order.
        /// </summary>
        private static string SetArray(string header, HashSet<string> list)
        {
            string txt = "\"" + header + "\" : [";
            if (list.Count > 0)
            {
                foreach (var variable in list)
                {
                    txt += "\"" + variable + "\", ";
                }
                txt = txt.Substring(0, txt.Length - 2);
            }
            else
                txt += " ";
            txt += "]";

            return txt;
        }
    }
}
