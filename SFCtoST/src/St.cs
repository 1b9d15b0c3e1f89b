/*
 * Turns the steps, transitions, timers and grafcets gathered by an XMLReading into Structured
 * Text, split into named sections. Traduit builds the sections in a fixed order: timers, one
 * section per grafcet, all actions, then optionally edge variables. ToText joins those sections
 * into one program with a comment header for each. When edge functions are disabled,
 * TriggerProcess rewrites each RE(...) and FE(...) call into numbered edge variables, which are
 * then registered in the shared Variables object. Errors from individual elements are collected
 * and raised together once the action section is built.
 */
using LanguageClass;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace SFCtoST
{
    public class St
    {
        /// <summary>
        /// Shared with the reader that parsed the file; Traduit reads its steps, transitions and
        /// timers and, when edge functions are off, replaces its edge variables.
        /// </summary>
        private readonly Variables oVariables;

        public St(XMLReading XMLReading)
        {
            oVariables = XMLReading.Variables;
        }

        /// <summary>
        /// Traduit le GRAFCET en ST
        /// </summary>
        /// <param name="EdgeFunction">Si faux, les fonctions RE et FE sont remplacées par des variables de front</param>
        /// <returns>Le Grafcet en ST</returns>
        public Dictionary<object, List<string>> Traduit(bool EdgeFunction)
        {
            // Keys are either section-name strings (timers, actions, edges) or Grafcet objects;
            // each value is a list of ST code fragments.
            Dictionary<object, List<string>> dctTraduction = new Dictionary<object, List<string>>();

            // With one step or none, nothing is translated and null is returned; ToText turns null
            // into an empty string.
            if (oVariables.dctSteps.Count > 1)
            {
                //Traduction des temporisations
                string warning = "";
                string ActionsMainST = "";

                foreach (KeyValuePair<string, PTimer> timer in oVariables.dctTimers)
                {
                    try
                    {
                        ActionsMainST += timer.Value.ToSt(oVariables);
                    }
                    catch (SFCGenException e)
                    {
                        // Errors are only collected here so every faulty element is reported at
                        // once; the exception is thrown after the action section is built.
                        warning += e.Message + "\n";
                    }
                }
                ActionsMainST += "\r\n";

                List<string> temp = new List<string>() { ActionsMainST };
                // The timer section is added even when there are no timers, holding just a line
                // break.
                dctTraduction.Add(Language.CurrentLanguage.ToString(TextEnum.Timer), temp);

                //Traduction du Grafcet
                foreach (KeyValuePair<int, Grafcet> Mastergrafcet in oVariables.dctGrafcet)
                {
                    try
                    {
                        dctTraduction.Add(Mastergrafcet.Value, Mastergrafcet.Value.ToSt(oVariables));
                    }
                    catch (SFCGenException e)
                    {
                        warning += e.Message + "\n";
                    }
                }

                // Reused to accumulate the action section. Actions are first translated into two
                // maps so they can be emitted grouped by type rather than in step order.
                ActionsMainST = "";
                Dictionary<Action, string> ActionsDctST = new Dictionary<Action, string>();
                Dictionary<Action, string> ActionsTransDctST = new Dictionary<Action, string>();
                // Filled by Action.ToSt: each key is a variable set from several places, listed
                // with the expressions that set it; it is emitted after all other actions as one
                // OR assignment.
                Dictionary<string, List<string>> lstActExt = new Dictionary<string, List<string>>();

                //traduction des actions sur transition
                foreach (KeyValuePair<KeyValuePair<string, string>, Transition> Mastertransition in oVariables.dctTransitions)
                {
                    foreach (Action Action in Mastertransition.Value.LstAction)
                    {
                        try
                        {
                            ActionsTransDctST.Add(Action, Action.ToSt(Mastertransition.Value, oVariables));
                        }
                        catch (SFCGenException e)
                        {
                            warning += e.Message + "\n";
                        }
                    }
                }

                //Traduction des étapes
                foreach (KeyValuePair<string, Step> MasterStep in oVariables.dctSteps)
                {
                    foreach (Action Action in MasterStep.Value.lstAction)
                    {
                        try
                        {
                            ActionsDctST.Add(Action, Action.ToSt(MasterStep.Value, lstActExt, oVariables));
                        }
                        catch (SFCGenException e)
                        {
                            warning += e.Message + "\n";
                        }
                    }
                }

                //Transfert de l'étape dans le programme
                foreach (KeyValuePair<Action, string> actionST in ActionsDctST)
                {
                    // Emission order: forcing orders, deactivation actions, transition actions,
                    // activation actions, then event, normal and conditional actions, then the
                    // combined assignments.
                    if (actionST.Key.TypeAction == Action.Type.forcingOrder)
                    {
                        ActionsMainST += actionST.Value;
                    }
                }

                foreach (KeyValuePair<Action, string> actionST in ActionsDctST)
                {
                    if (actionST.Key.TypeAction == Action.Type.onDeact)
                    {
                        ActionsMainST += actionST.Value;
                    }
                }

                foreach (KeyValuePair<Action, string> actionST in ActionsTransDctST)
                {
                    ActionsMainST += actionST.Value;
                }

                foreach (KeyValuePair<Action, string> actionST in ActionsDctST)
                {
                    if (actionST.Key.TypeAction == Action.Type.onAct)
                    {
                        ActionsMainST += actionST.Value;
                    }
                }

                foreach (KeyValuePair<Action, string> actionST in ActionsDctST)
                {
                    if (actionST.Key.TypeAction == Action.Type.onEvent ||
                        actionST.Key.TypeAction == Action.Type.normal ||
                        actionST.Key.TypeAction == Action.Type.conditional)
                    {
                        ActionsMainST += actionST.Value;
                    }
                }

                foreach (KeyValuePair<string, List<string>> acExt in lstActExt)
                {
                    string strAcExt = acExt.Key + " := ";
                    foreach (string actions in acExt.Value)
                    {
                        strAcExt = strAcExt + actions + " OR ";
                    }

                    // Cutting the last three characters removes the trailing "OR ". Example: key Y
                    // with [X1, X2] builds "Y := X1 OR X2 OR ", cut to "Y := X1 OR X2 " and closed
                    // with ";".
                    ActionsMainST += strAcExt.Substring(0, strAcExt.Length - 3) + ";\r\n\r\n";
                }

                temp = new List<string> { ActionsMainST };
                dctTraduction.Add(Language.CurrentLanguage.ToString(TextEnum.Action), temp);

                // Thrown before edge rewriting, so a failed translation returns no sections; each
                // collected message ends with a newline.
                if (warning != "")
                {
                    throw new SFCGenException(warning);
                }

                // When edge functions are off, every RE(...) and FE(...) in every fragment of
                // every section is rewritten into edge variables.
                if (!EdgeFunction)
                {
                    // The counters are shared across all sections so each generated edge name
                    // (RE0, RE1, FE0 ...) is unique in the whole program.
                    int ReCount = 0, FeCount = 0;
                    HashSet<string> lstNewEdge = new HashSet<string>();

                    foreach (object key in dctTraduction.Keys)
                    {
                        for (int i = 0; i < dctTraduction[key].Count; i++)
                        {
                            string aux = dctTraduction[key][i];

                            foreach (string edge in TriggerProcess(ref aux, ref ReCount, ref FeCount))
                            {
                                lstNewEdge.Add(edge);
                            }

                            // Writes the rewritten fragment back into the section's list; only
                            // list items change, not the dictionary being enumerated.
                            dctTraduction[key][i] = aux;
                        }
                    }

                    // The edge section is only added when at least one call was replaced;
                    // otherwise dctEdges keeps its content.
                    if (lstNewEdge.Count > 0)
                    {
                        // Edge variables known before are dropped and replaced by the names
                        // generated here, each paired with its p copy.
                        oVariables.dctEdges.Clear();

                        ActionsMainST = "";
                        //Traduction de la function Front dans la grammaire Structured Text
                        foreach (string function in lstNewEdge)
                        {
                            // The copy is assigned in this last section, so RE0 AND NOT RE0p
                            // compares the current value with the one copied on the previous pass.
                            ActionsMainST += function + "p := " + function + ";\n";
                            oVariables.dctEdges.Add(function, new IntVariables<bool>(function, Type.TypeEnum.TypeBool));
                            oVariables.dctEdges.Add(function + "p", new IntVariables<bool>(function + "p", Type.TypeEnum.TypeBool));
                        }

                        temp = new List<string> { ActionsMainST };
                        dctTraduction.Add(Language.CurrentLanguage.ToString(TextEnum.Edge), temp);
                    }
                }

                return dctTraduction;
            }

            return null;
        }

        /// <summary>
        /// Joins the translated sections in their order, each under a comment with its name.
        /// </summary>
        public static string ToText(Dictionary<object, List<string>> traduction)
        {
            string code = "";
            if (traduction == null) return code;
            foreach (KeyValuePair<object, List<string>> section in traduction)
            {
                // Grafcet keys are shown by name, other keys by their string form; the header uses
                // the ST comment delimiters (* *).
                code += "(* " + (section.Key is Grafcet grafcet ? grafcet.nom : section.Key) + " *)\r\n" + string.Join("", section.Value) + "\r\n";
            }
            return code;
        }

        /// <summary>
        /// Remplace RE et FE dans l'équation
        /// </summary>
        /// <param name="program">The string to be checked</param>
        /// <param name="ReCount">Système de comptage des fronts montants</param>
        /// <param name="FeCount">Système de comptage des fronts descendants</param>
        /// <returns>A hashset of edges to ad to the grammar</returns>
        private HashSet<string> TriggerProcess(ref string program, ref int ReCount, ref int FeCount)
        {
            // All RE calls are replaced before any FE call; both passes add to the returned set,
            // and the counters advance through the ref parameters.
            HashSet<string> lstNewEdge = new HashSet<string>();

            foreach (string val in TriggerProcess(ref program, ref ReCount, "RE"))
            {
                lstNewEdge.Add(val);
            }

            foreach (string val in TriggerProcess(ref program, ref FeCount, "FE"))
            {
                lstNewEdge.Add(val);
            }

            return lstNewEdge;
        }

        /// <summary>
        /// Remplace la fonction donnée (RE ou FE) dans l'équation
        /// </summary>
        /// <param name="program">The string to be checked</param>
        /// <param name="FCount">Système de comptage</param>
        /// <param name="function">La fonction à remplacer</param>
        /// <returns>A hashset of edges to ad to the grammar</returns>
        private HashSet<string> TriggerProcess(ref string program, ref int FCount, string function)
        {
            HashSet<string> lstNewEdge = new HashSet<string>();

            // Loops on the rewritten text until no call remains, so a call nested in another's
            // argument is moved onto its own assignment line and replaced on a later pass.
            while (program.Contains(function + "("))
            {
                int startIndex = program.IndexOf(function + "(");
                // The assignment for the edge variable is inserted just before the line holding
                // the call. If the call is on the first line, a line break is prepended and
                // startIndex shifted by one to keep pointing at the call.
                int index = program.LastIndexOf("\n", startIndex);
                if (index < 0)
                {
                    index = 0;
                    startIndex++;
                    program = "\n" + program;
                }

                string Before = program.Substring(0, index);
                string BetweenBeforeAndBegin = program.Substring(index, startIndex - index);

                int param = 1;
                // StartProgram is the text after the opening parenthesis; CurrentIndex tracks
                // where that text begins in program.
                string StartProgram = program.Substring(startIndex + function.Length + 1, program.Length - startIndex - function.Length - 1);
                int CurrentIndex = startIndex + function.Length + 1;

                // Walks to the matching closing parenthesis: depth param starts at 1, each ( met
                // first raises it, each ) lowers it, and the loop stops at 0 with CurrentIndex
                // just past the match. With no parenthesis left the text is unbalanced and an
                // exception is thrown.
                while (param > 0)
                {
                    int CloseParanthesisIndex = StartProgram.IndexOf(')');
                    int OpenParanthesisIndex = StartProgram.IndexOf('(');

                    if (CloseParanthesisIndex >= 0 && (OpenParanthesisIndex < 0 || OpenParanthesisIndex > CloseParanthesisIndex))
                    {
                        CurrentIndex += CloseParanthesisIndex + 1;
                        StartProgram = StartProgram.Substring(CloseParanthesisIndex + 1, StartProgram.Length - CloseParanthesisIndex - 1);
                        param--;
                    }
                    else if (OpenParanthesisIndex >= 0 && (CloseParanthesisIndex < 0 || CloseParanthesisIndex > OpenParanthesisIndex))
                    {
                        CurrentIndex += OpenParanthesisIndex + 1;
                        StartProgram = StartProgram.Substring(OpenParanthesisIndex + 1, StartProgram.Length - OpenParanthesisIndex - 1);
                        param++;
                    }
                    else
                    {
                        throw new Exception();
                    }
                }

                string EndProgram = program.Substring(CurrentIndex, program.Length - CurrentIndex);

                if (function == "RE")
                {

                    // Example: "Y := RE(A);" has no line break, so it becomes "\nY := RE(A);" with
                    // startIndex 6; the scan ends at CurrentIndex 11, the argument is Substring(9,
                    // 1) = "A", and the result is "\nRE0 := A;\nY := RE0 AND NOT RE0p;".
                    program = Before
                        + "\n" + function + FCount.ToString()
                        + " := " + program.Substring(startIndex + function.Length + 1, CurrentIndex - startIndex - function.Length - 2)
                        + ";"
                        + BetweenBeforeAndBegin + function + FCount.ToString()
                        + " AND NOT " + function + FCount.ToString() + "p" + EndProgram;
                }
                else if (function == "FE")
                {
                    // Falling edge: true when the current value is false and the copy is true.
                    program = Before
                        + "\n" + function + FCount.ToString()
                        + " := " + program.Substring(startIndex + function.Length + 1, CurrentIndex - startIndex - function.Length - 2)
                        + ";"
                        + BetweenBeforeAndBegin + "NOT " + function + FCount.ToString()
                        + " AND " + function + FCount.ToString() + "p" + EndProgram;
                }

                // The counter moves on after naming, so the next call of the same function gets
                // the next number.
                lstNewEdge.Add(function + FCount.ToString());
                FCount++;
            }

            return lstNewEdge;
        }

        /// <summary>
        /// Wraps an expression containing " OR " in parentheses so it can be combined with
        /// higher-precedence operators without changing its meaning, e.g. "A OR B" becomes "(A OR
        /// B)" while "A AND B" is returned as is.
        /// </summary>
        internal static string AddPatenthesis(string codeSt)
        {
            if (codeSt.Contains(" OR "))
            {
                codeSt = "(" + codeSt + ")";
            }

            return codeSt;
        }
    }
}
