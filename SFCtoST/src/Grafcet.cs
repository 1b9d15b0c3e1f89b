/*
 * Models one SFC chart (grafcet) and produces its Structured Text. Steps and transitions are
 * grouped into sequences keyed by the grafcet id and sequence number. Steps are also sorted into
 * initial, entry, exit and activation lists. ToSt first resolves the owner step by name, because
 * the step equations read that owner. It then scans the shared transition and step tables for
 * entries with this grafcet's id. All errors are gathered into one message and thrown together at
 * the end.
 */
using System;
using System.Collections.Generic;
using LanguageClass;

namespace SFCtoST
{
    public class Grafcet
    {
        public enum Type
        {
            normal, macro, enclosure
        }
        /// <summary>
        /// Matched against Transition.Grafcet and Step.idGrafcet to select this chart's elements
        /// from the shared tables.
        /// </summary>
        public int idunique { get; set; }
        public string nom { get; set; }
        public List<KeyValuePair<string, string>> lstContenu { get; set; }
        public Dictionary<string, Sequence> dctSequence { get; set; } = new Dictionary<string, Sequence>();
        public Type TypeGrafcet { get; set; }
        public string ownertxt { get; set; }
        internal Step owner { get; set; }
        internal List<Step> lstInitialSteps { get; set; } = new List<Step>();
        internal List<Step> lstEntrySteps { get; set; } = new List<Step>();
        internal List<Step> lstExitSteps { get; set; } = new List<Step>();
        internal List<Step> lstActivationSteps { get; set; } = new List<Step>();
        internal HashSet<KeyValuePair<ActionForcingOrder, Step>> lstForcingSteps { get; set; } = new HashSet<KeyValuePair<ActionForcingOrder, Step>>();
        /// <summary>
        /// Unlike the other lists this one has no initializer, so it stays null until assigned.
        /// </summary>
        internal HashSet<KeyValuePair<ActionForcingOrder, Transition>> lstForcingTransitions { get; set; }

        public Grafcet(int id, string nom, string type, string owner)
        {
            lstContenu = new List<KeyValuePair<string, string>>();
            idunique = id;
            this.nom = nom;
            // An unrecognised type string sets nothing, so TypeGrafcet keeps its default, normal
            // (the first enum member).
            switch (type)
            {

                case "normal": TypeGrafcet = Type.normal; break;
                case "macro": TypeGrafcet = Type.macro; break;
                case "enclosure": TypeGrafcet = Type.enclosure; break;   
            }

            ownertxt = owner;
        }

        internal void AddStep(Step cEtape, XMLReading XMLReading)
        {
            // Both initial kinds go to the same list. The activation-link check below is separate,
            // so a step can be in two lists.
            if(cEtape.TypeStep == Step.TypeS.initial || cEtape.TypeStep == Step.TypeS.initialEnclosing)
            {
                lstInitialSteps.Add(cEtape);
            }
            else if (cEtape.TypeStep == Step.TypeS.entry)
            {
                lstEntrySteps.Add(cEtape);
            }
            else if (cEtape.TypeStep == Step.TypeS.exit)
            {
                lstExitSteps.Add(cEtape);
            }
            if (cEtape.activation_link)
            {
                lstActivationSteps.Add(cEtape);
            }

            lstContenu.Add(cEtape.idUnique);
            // Sequence key is "<grafcet id>_<sequence>", e.g. grafcet 3 and sequence 2 give "3_2";
            // AddTransition builds the same key, so steps and transitions of one sequence share an
            // entry.
            string _seq = Convert.ToString(idunique) + '_' + Convert.ToString(cEtape.Sequence);
            // The sequence entry for a step is looked up through the reader by sequence key and
            // step name, not taken from cEtape.idUnique.
            KeyValuePair<string, string> _idunique = XMLReading.GetIdUnique(new KeyValuePair<string, string>(_seq, cEtape.Name));
            // The first element seen for a key creates its Sequence, so every stored Sequence
            // holds at least one element.
            if (dctSequence.ContainsKey(_seq))
            {
                dctSequence[_seq].lstContenu.Add(_idunique);
            }
            else
            {
                Sequence _seqList = new Sequence();
                _seqList.lstContenu.Add(_idunique);
                dctSequence.Add(_seq, _seqList);
            }
        }
        internal void AddTransition(Transition trans)
        {
            lstContenu.Add(trans.IdUnique);
            string _seq = Convert.ToString(idunique) + '_' + Convert.ToString(trans.Sequence);
            if (dctSequence.ContainsKey(_seq))
            {
                dctSequence[_seq].lstContenu.Add(trans.IdUnique);
            }
            else
            {
                Sequence _seqList = new Sequence();
                _seqList.lstContenu.Add(trans.IdUnique);
                dctSequence.Add(_seq, _seqList);
            }
        }
        internal List<string> ToSt(Variables oVariables)
        {
            string erreur = "";
            List<string> r = new List<string>();
            try
            {
                // A missing owner is recorded but does not stop generation, so the other errors of
                // this chart are still collected.
                SetOwner(oVariables);
            }
            catch (SFCUnknownStepOwnerException e)
            {
                erreur += e.Message + "\n";
            }

            string st;

            st = "";
            // A chart with no name emits no text; the list comes back empty unless an error is
            // thrown.
            if (!string.IsNullOrEmpty(nom))
            {
                foreach (KeyValuePair<KeyValuePair<string, string>, Transition> kvp in oVariables.dctTransitions)
                {
                    if (kvp.Value.Grafcet == idunique)
                    {
                        try
                        {
                            // The first list entry gathers every transition equation of this
                            // chart; the second gathers the step equations.
                            st += kvp.Value.ToSt(oVariables);
                        }
                        catch (SFCGenException e)
                        {
                            erreur += e.Message + "\n";
                        }
                    }

                }
                r.Add(st);

                st = "";
                foreach (KeyValuePair<string, Step> kvp in oVariables.dctSteps)
                {
                    if (kvp.Value.idGrafcet == idunique)
                    {
                        try
                        {
                            // The step receives this grafcet so it can read TypeGrafcet and the
                            // owner resolved above.
                            st += kvp.Value.ToSt(this);
                        }
                        catch (SFCGenException e)
                        {
                            erreur += e.Message + "\n";
                        }
                    }

                }
                r.Add(st);
            }

            if (!String.IsNullOrEmpty(erreur))
            {
                // The partial text is discarded; the caller gets one exception listing every
                // failure, one per line.
                throw new SFCGenException(erreur);
            }
            return r;
        }
        private void SetOwner(Variables oVariables)
        {
            // Resets owner first so that a result from an earlier call does not survive a failed
            // lookup.
            owner = null;

            if (ownertxt != "")
            {
                foreach (KeyValuePair<string, Step> kvp in oVariables.dctSteps)
                {
                    // Takes the first step whose Name equals the owner text; later steps with the
                    // same name are ignored.
                    if (ownertxt == kvp.Value.Name)
                    {
                        owner = kvp.Value;
                        break;
                    }
                }
            }

            // Only normal charts may lack an owner; enclosures and macros need one for their step
            // equations.
            if ((TypeGrafcet == Type.enclosure || TypeGrafcet == Type.macro) && owner == null)
            {
                throw new SFCUnknownStepOwnerException(nom);
            }
        }
    }
    
    public class SFCUnknownStepOwnerException : SFCGenException
    {
        /// <summary>
        /// The message is taken from the current language with the grafcet name filled in.
        /// </summary>
        public SFCUnknownStepOwnerException(string grafcet) : base(TextEnum.Grafcet, grafcet, Language.CurrentLanguage.ToString(TextEnum.GenSFCErrUnknownReference_GrafcetName, grafcet))
        {
        }
    }
}
