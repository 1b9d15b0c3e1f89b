/*
 * Writes a step as a boolean latch in Structured Text. The set term comes from the preceding
 * transitions, and the reset term from the following ones. For enclosure and macro charts these
 * terms also include the owner step's transitions. Both terms are then adjusted by the
 * ActionForcingOrder forcing helpers. InitialToSt combines this latch with the init flag, and ToSt
 * turns it into the final assignment.
 */
using Type;
using System;
using System.Collections.Generic;
using LanguageClass;

namespace SFCtoST
{
    class Step : IntVariables<bool>
    {
        public enum TypeS: int
        {
            normal, initial, macro, enclosing, initialEnclosing, entry, exit
        }
        public KeyValuePair<string, string> idUnique { get; set; }
        public List<Transition> lstTransitionPrecedente { get; set; }
        public List<Transition> lstTransitionSuivante { get; set; }
        public List<Action> lstAction { get; set; }
        public TypeS TypeStep { get; set; }
        public int Sequence { get; set; }
        public int idGrafcet { get; set; }
        public bool activation_link { get; set; }                       //true : macro walking was validated and go inside a enclosure step

        internal Step() : base("", TypeEnum.TypeBool)
        {
            lstTransitionPrecedente = new List<Transition>();
            lstTransitionSuivante = new List<Transition>();
            lstAction = new List<Action>();
        }
        /// <summary>
        /// "task" maps to normal. An unknown string leaves TypeStep unchanged.
        /// </summary>
        public void SetType(string type)
        {
            switch (type)
            {
                case "task":                    //a task step is a normal step
                case "normal": TypeStep = TypeS.normal; break;

                case "initial": TypeStep = TypeS.initial; break;
                case "macro": TypeStep = TypeS.macro; break;
                case "enclosing": TypeStep = TypeS.enclosing; break;
                case "initialEnclosing": TypeStep = TypeS.initialEnclosing; break;
                case "entry": TypeStep = TypeS.entry; break;
                case "exit": TypeStep = TypeS.exit; break;
            }
        }
        public string ToSt(Grafcet grafcet)
        {
            // E.g. an ordinary step X2 gives "X2 := (T1 OR X2 AND NOT T2) AND NOT init;" when the
            // forcing helpers return empty.
            string st = Name + " := " + InitialToSt(grafcet);

            return st + ";\r\n";
        }
        private string InitialToSt(Grafcet grafcet)
        {
            string r = "";

            // Non-initial steps are held false while init is true. Initial steps get " OR init"
            // instead and are held true, so only the latter need no opening bracket.
            if (TypeStep != TypeS.initial && TypeStep != TypeS.initialEnclosing)
            {
                r += "(";
            }

            r += StepToSt(grafcet);

            if (TypeStep == TypeS.initial || TypeStep == TypeS.initialEnclosing)
            {
                r += " OR init";
            }
            else
            {
                r += ") AND NOT init";
            }

            return r;
        }

        /// <summary>
        /// Builds set OR forcing-on OR Name AND NOT reset AND NOT forcing-off. Because AND binds
        /// tighter than OR in ST, Name AND NOT reset is the self-holding part of the latch.
        /// </summary>
        private string StepToSt(Grafcet grafcet)
        {
            string surveillance_set = StepOn(grafcet);
            string surveillance_reset;

            if (surveillance_set != "")
            {
                surveillance_reset = ActionForcingOrder.DesactSetOn(this, grafcet);

                surveillance_reset = St.AddPatenthesis(surveillance_reset);

                // A deactivation order, when present, blocks the set term, so the step cannot be
                // set while that order holds.
                if (surveillance_reset != "")
                {
                    surveillance_reset = " AND NOT " + surveillance_reset;
                    surveillance_set = St.AddPatenthesis(surveillance_set);
                    surveillance_set += surveillance_reset;
                }

                surveillance_set += " OR ";
            }

            surveillance_reset = ActionForcingOrder.ForcingOn(this, grafcet);

            if (surveillance_reset != "")
            {
                surveillance_set += surveillance_reset + " OR ";
            }

            surveillance_set += Name;

            surveillance_reset = StepOff(grafcet);
            if (surveillance_reset != "")
            {
                surveillance_reset = St.AddPatenthesis(surveillance_reset);
                string surveillance_reset_action = ActionForcingOrder.DesactSetOff(this, grafcet);

                // A deactivation order, when present, masks the reset term, so the transitions
                // cannot clear the step while that order holds.
                if (surveillance_reset_action != "")
                {
                    surveillance_reset_action = St.AddPatenthesis(surveillance_reset_action);
                    surveillance_reset = "(" + surveillance_reset + " AND NOT " + surveillance_reset_action + ")";
                }

                surveillance_set += " AND NOT " + surveillance_reset;
            }

            surveillance_reset = ActionForcingOrder.ForcingOff(this, grafcet);
            if (surveillance_reset != "")
            {
                surveillance_reset = St.AddPatenthesis(surveillance_reset);
                surveillance_set += " AND NOT " + surveillance_reset;
            }

            return surveillance_set;
        }
        private string StepOn(Grafcet grafcet)
        {
            //SO pour step int
            //-si SIN : SIN On
            //-si macroEIN && validation lien : SIN et macroEIN On 
            //             || macroEIN : surveillance step SIN activé et macroEIN désactivé par Transition enfant = macroSIN, 
            //                ou SIN activé et macroEIN désactivé par macroT1 = T1
            //-si enclosingSOUT : surveillance step SIN activé
            //                  : surveillance "Flip-Flop" SOUT désactivé et surveillance step enclose SIN activé
            //-si macroSOUT : surveillance "Flip-Flop" SOUT désactivé et surveillance step enclose SIN activé
            string r = "";

            // Any preceding transition sets the step; with none the set term starts empty.
            r += LstTransitionToSt(lstTransitionPrecedente);  

            if (!string.IsNullOrEmpty(r))
            {
                // Inside an enclosure, or at a macro's exit step, the set term is blocked while a
                // transition leaving the owner fires, so the inner step is not set as the owner is
                // left.
                if ((grafcet.TypeGrafcet == Grafcet.Type.enclosure || (grafcet.TypeGrafcet == Grafcet.Type.macro && TypeStep == TypeS.exit))
                        && grafcet.owner != null && grafcet.owner.lstTransitionSuivante.Count > 0)
                {
                    r = St.AddPatenthesis(r);
                    r += " AND NOT ";
                    // Surveillance step enclose SIN activé
                    string surveillance = LstTransitionToSt(grafcet.owner.lstTransitionSuivante);
                    surveillance = St.AddPatenthesis(surveillance);
                    r += surveillance;
                }
            }

            // Enclosure steps with an activation link and macro entry steps are also set by the
            // owner's preceding transitions, that is, when the owner step is entered.
            if ((grafcet.TypeGrafcet == Grafcet.Type.enclosure && activation_link)
                || (grafcet.TypeGrafcet == Grafcet.Type.macro && TypeStep == TypeS.entry))
            {
                // An empty r means no preceding transition, and no owner no term, so no OR
                // separator is written.
                if (!string.IsNullOrEmpty(r) && grafcet.owner != null)
                {
                    r += " OR ";
                }
                if ((grafcet.owner != null))
                {
                    string surveillance = LstTransitionToSt(grafcet.owner.lstTransitionPrecedente);
                    surveillance = St.AddPatenthesis(surveillance);
                    r += surveillance;
                }
            }
            return r;
        }
	    private string StepOff(Grafcet grafcet)
        {
            //SR pour step int
            //-si non enclosing ou non macroSOUT : surveillance step SOUT
            //-si macroSOUT ou enclosing macro : surveillance step SOUT + surveillance step enclose SIN
            string r = "";

            // Any following transition resets the step.
            r += LstTransitionToSt(lstTransitionSuivante);

            // The same enclosure and macro-exit steps are also reset by the owner's following
            // transitions. The OR is written only when both sides have terms.
            if ((grafcet.TypeGrafcet == Grafcet.Type.enclosure || (grafcet.TypeGrafcet == Grafcet.Type.macro && TypeStep == TypeS.exit))
                && grafcet.owner != null)
            {
                if (!string.IsNullOrEmpty(r) && grafcet.owner.lstTransitionSuivante.Count > 0)
                {
                    r += " OR ";
                }
                r +=  LstTransitionToSt(grafcet.owner.lstTransitionSuivante);
            }

            return r;
        }
        /// <summary>
        /// Joins names with " OR " and strips the trailing 4 characters, e.g. [T1, T2] gives "T1 OR
        /// T2"; an empty list gives "".
        /// </summary>
        internal static string LstTransitionToSt(List<Transition> lstTransition)
        {
            string r = "";
            foreach (Transition transition in lstTransition)
            {
                r += transition.Name + " OR ";
            }

            if (!string.IsNullOrEmpty(r))
            {
                return r.Substring(0, r.Length - 4);
            }
            else { return ""; }
        }
    }
}
