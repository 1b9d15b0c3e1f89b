/*
 * Writes a transition as a boolean Structured Text assignment. The transition fires when all its
 * previous steps are active and its receptivity holds. A previous macro step also requires its
 * exit step, whose name is derived from the macro step's name. The receptivity text comes from
 * Equation.ToSt over the shared variable tables.
 */
using Type;
using System.Collections.Generic;

namespace SFCtoST
{
    internal class Transition : IntVariables<bool>
    {
        public KeyValuePair<string, string> IdUnique { get; set; }
        internal Equation Receptivite { get; set; }
        public List<Action> LstAction { get; set; }
        public int Sequence { get; set; }
        public List<Step> LstPreviousStep { get; set; }
        public List<Step> LstFollowingStep { get; set; }
        public string Typesuivant { get; set; }
        public string Typeprecedent { get; set; }
        /// <summary>
        /// Compared against Grafcet.idunique to pick this transition's chart.
        /// </summary>
        public int Grafcet { get; set; }

        public Transition() : base("", TypeEnum.TypeBool)
        {
            LstAction = new List<Action>();
            LstPreviousStep = new List<Step>();
            LstFollowingStep = new List<Step>();
        }

        internal string ToSt(Variables oVariables)
        {
            string r = Name + " := ";

            if (LstPreviousStep.Count == 1)
            {
                if (LstPreviousStep[0].TypeStep == Step.TypeS.macro)
                {
                    string exitStep = LstPreviousStep[0].Name;
                    // The character at index 1 is replaced by 'S', e.g. "XM2" gives "XS2". The
                    // name needs at least two characters, or Remove throws.
                    exitStep = exitStep.Remove(1, 1);
                    exitStep = exitStep.Insert(1, "S");
                    r += exitStep + " AND ";
                }

                string recetivite_txt = Receptivite.ToSt(oVariables);

                // A receptivity of "1" is always true, so only the step condition remains.
                if (recetivite_txt == "1")
                {
                    r = r + LstPreviousStep[0].Name;
                }
                else
                {
                    // Brackets are needed because AND binds tighter than OR; without them "X1 AND
                    // a OR b" would fire on b alone.
                    if (recetivite_txt.Contains(" OR "))
                    {
                        recetivite_txt = "(" + recetivite_txt + ")";
                    }
                    r = r + LstPreviousStep[0].Name + " AND " + recetivite_txt;
                }
            }
            else if (LstPreviousStep.Count > 1)
            {
                foreach (Step leStep in LstPreviousStep)
                {
                    if (leStep.TypeStep == Step.TypeS.macro)
                    {
                        string tmp = leStep.Name;
                        tmp = tmp.Remove(1, 1);
                        tmp = tmp.Insert(1, "S");
                        r += tmp + " AND ";
                    }
                    r = r + leStep.Name + " AND ";
                }

                string recetivite_txt = Receptivite.ToSt(oVariables);

                if (recetivite_txt != "1")
                {
                    if (recetivite_txt.Contains(" OR "))
                    {
                        recetivite_txt = "(" + recetivite_txt + ")";
                    }
                    r += recetivite_txt;
                }
                else
                {
                    // Removes the last " AND " (5 characters), e.g. previous steps X1 and X2 give
                    // "X1 AND X2".
                    r = r.Substring(0, r.Length - 5);
                }
            }
            else
            {
                // With no previous step, only the receptivity decides.
                r += Receptivite.ToSt(oVariables);
            }

            return r + ";\r\n";
        }
    }
}
