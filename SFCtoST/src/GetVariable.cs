/*
 * Gathers every variable of a parsed SFC model into the shared Variables object of an XMLReading,
 * then serves views of it. Get fills the dictionaries in a fixed order: transitions and steps
 * become booleans, action outputs are collected, then inputs and timers come from receptivities,
 * transition actions and step actions, with repeated names merged through AddIOVariable and
 * PriorityType. Each timer is then numbered and given its boolean flags, and an "init" boolean is
 * added last. The other public methods only read the variables field that Get sets, so they, and
 * ExportJsonVar, need Get to have run first.
 */
using System;
using System.Collections.Generic;
using LanguageClass;
using Type;

namespace SFCtoST
{
    public class GetVariable
    {
        /// <summary>
        /// Mutates XMLReading.Variables in place; the field and the local alias name the same
        /// object. Each Add into dctBooleans throws ArgumentException on a key already present, so
        /// Get can run only once per Variables object.
        /// </summary>
        public void Get(XMLReading XMLReading)
        {
            variables = XMLReading.Variables;
            Variables oVariables = XMLReading.Variables;

            // Transitions are added first, keyed by name, so a step below that shares a name with
            // a transition or an earlier step raises ErrorStepSameNameException with a localized
            // message naming the step.
            foreach (var oTransition in oVariables.dctTransitions)
            {
                oVariables.dctBooleans.Add(oTransition.Value.Name, oTransition.Value);
            }

            foreach (var variable in oVariables.dctSteps)
            {
                if (!oVariables.dctBooleans.ContainsKey(variable.Value.Name))
                {
                    oVariables.dctBooleans.Add(variable.Value.Name, variable.Value);
                }
                else
                {
                    throw new ErrorStepSameNameException("[" + Language.CurrentLanguage.ToString(TextEnum.Step) + " : " + variable.Value.Name + "] " + Language.CurrentLanguage.ToString(TextEnum.GenSFCErrStepSameName));
                }
            }


            //Récupérer les variables output des receptivites
            foreach (var oTransition in oVariables.dctTransitions)
            {
                // Forcing-order actions are skipped because the Action constructor leaves their
                // Output null.
                foreach (var oAction in oTransition.Value.LstAction)
                {
                    if (oAction.TypeAction != Action.Type.forcingOrder)
                    {
                        AddIOVariable(oVariables, oVariables.dctOutputs, new KeyValuePair<string, IOVariables>(oAction.Output.Name, oAction.Output));
                    }
                }
            }
            //Récupérer les variables output des étapes
            foreach (var oEtape in oVariables.dctSteps)
            {
                foreach (Action oAction in oEtape.Value.lstAction)
                {
                    // A forcing-order action in a step is instead bound to its target grafcet and
                    // steps through SetReferences, which throws if either name is unknown.
                    if (oAction.TypeAction == Action.Type.forcingOrder)
                    {
                        ((ActionForcingOrder)oAction).SetReferences(oVariables, oEtape.Value);
                    }
                    else
                    {
                        AddIOVariable(oVariables, oVariables.dctOutputs, new KeyValuePair<string, IOVariables>(oAction.Output.Name, oAction.Output));
                    }
                }
            }
            
            
            
            //Récupération des variables entrée des receptivités
            foreach (KeyValuePair<KeyValuePair<string, string>, Transition> pair in oVariables.dctTransitions)
            {
                // Inputs are gathered only after all outputs. A name already in dctOutputs is
                // merged into that output entry by AddIOVariable, so a variable that is both read
                // and written stays only in dctOutputs.
                Dictionary<string, IOVariables> dctInputs = pair.Value.Receptivite.GetInputs();
                foreach (KeyValuePair<string, IOVariables> var in dctInputs)
                {
                    AddIOVariable(oVariables, oVariables.dctInputs, var);
                }

                // Timers are keyed by name and the first one met wins; later timers with the same
                // key are dropped, here and in the two loops below.
                foreach (KeyValuePair<string, PTimer> timer in pair.Value.Receptivite.GetTimers())
                {
                    if (!oVariables.dctTimers.ContainsKey(timer.Key))
                    {
                        oVariables.dctTimers.Add(timer.Key, timer.Value);
                    }
                }
            }
            //Récupération des variables entrée des actions
            foreach (var oTransition in oVariables.dctTransitions)
            {
                foreach (var oAction in oTransition.Value.LstAction)
                {
                    foreach (KeyValuePair<string, IOVariables> var in oAction.Inputs)
                    {
                        AddIOVariable(oVariables, oVariables.dctInputs, var);
                    }

                    foreach (KeyValuePair<string, PTimer> timer in oAction.Timers)
                    {
                        if (!oVariables.dctTimers.ContainsKey(timer.Key))
                        {
                            oVariables.dctTimers.Add(timer.Key, timer.Value);
                        }
                    }
                }
            }
            //Récupération des variables entrée des étapes
            foreach (KeyValuePair<string, Step> pair in oVariables.dctSteps)
            {
                foreach (Action action in pair.Value.lstAction)
                {
                    foreach (KeyValuePair<string, IOVariables> var in action.Inputs)
                    {
                        AddIOVariable(oVariables, oVariables.dctInputs, var);
                    }

                    foreach (KeyValuePair<string, PTimer> timer in action.Timers)
                    {
                        if (!oVariables.dctTimers.ContainsKey(timer.Key))
                        {
                            oVariables.dctTimers.Add(timer.Key, timer.Value);
                        }
                    }
                }
            }



            //Création des variables début et fin des timers
            int i = 0;
            // Numbers timers from 0 in dctTimers enumeration order, and the number names the
            // generated booleans. For example, the third timer gets <Timer>_2 and, unless its T2
            // key is "inf", also <Timer>_2_1 and <Timer>_2_2, where <Timer> is the localized
            // TextEnum.Timer text.
            foreach (var oTimer in oVariables.dctTimers)
            {
                oTimer.Value.Numero = i;
                i++;
                // A timer's own inputs go through the same merge as other inputs, so they can
                // widen the type of an existing entry.
                Dictionary<string, IOVariables> dctInputs = oTimer.Value.GetInputs();
                foreach (KeyValuePair<string, IOVariables> var in dctInputs)
                {
                    AddIOVariable(oVariables, oVariables.dctInputs, var);
                }


                // Time variables are kept first-wins by key in dctTimes.
                Dictionary<string, IntVariables<uint>> dct = oTimer.Value.GetTimeVar();
                foreach (KeyValuePair<string, IntVariables<uint>> var in dct)
                {
                    if (!oVariables.dctTimes.ContainsKey(var.Key))
                    {
                        oVariables.dctTimes.Add(var.Key, var.Value);
                    }
                }


                // Dictionary.Add throws if a timer boolean name already exists in dctBooleans, for
                // instance as a step or transition name.
                oVariables.dctBooleans.Add(Language.CurrentLanguage.ToString(TextEnum.Timer) + "_" + oTimer.Value.Numero.ToString(), new IntVariables<bool>(Language.CurrentLanguage.ToString(TextEnum.Timer) + "_" + oTimer.Value.Numero.ToString(), TypeEnum.TypeBool));
                if (oTimer.Value.T2.Key != "inf")
                {
                    oVariables.dctBooleans.Add(Language.CurrentLanguage.ToString(TextEnum.Timer) + "_" + oTimer.Value.Numero.ToString() + "_1", new IntVariables<bool>(Language.CurrentLanguage.ToString(TextEnum.Timer) + "_" + oTimer.Value.Numero.ToString() + "_1", TypeEnum.TypeBool));
                    oVariables.dctBooleans.Add(Language.CurrentLanguage.ToString(TextEnum.Timer) + "_" + oTimer.Value.Numero.ToString() + "_2", new IntVariables<bool>(Language.CurrentLanguage.ToString(TextEnum.Timer) + "_" + oTimer.Value.Numero.ToString() + "_2", TypeEnum.TypeBool));
                }
            }

            // Added last, after all step, transition and timer booleans; a model element already
            // named "init" makes this Add throw.
            oVariables.dctBooleans.Add("init", new IntVariables<bool>("init", TypeEnum.TypeBool));
            oVariables.dctBooleans["init"].SetInit();
        }
        /// <summary>
        /// Returns the live dictionary, not a copy, so callers share any later changes.
        /// </summary>
        public Dictionary<string, PTimer> GetTimers()
        {
            return variables.dctTimers;
        }
        /// <summary>
        /// Flattens seven dictionaries into one new map in the order inputs, outputs, booleans,
        /// integers, words, doubles, times. A key present in two of them makes Add throw
        /// ArgumentException.
        /// </summary>
        public Dictionary<string, Variable> GetVariables()
        {
            Dictionary<string, Variable> temp = new Dictionary<string, Variable>();
            foreach (KeyValuePair<string, IOVariables> var in variables.dctInputs)
            {
                temp.Add(var.Key, var.Value);
            }
            foreach (KeyValuePair<string, IOVariables> var in variables.dctOutputs)
            {
                temp.Add(var.Key, var.Value);
            }
            foreach (KeyValuePair<string, IntVariables<bool>> var in variables.dctBooleans)
            {
                temp.Add(var.Key, var.Value);
            }
            foreach (KeyValuePair<string, IntVariables<int>> var in variables.dctIntegers)
            {
                temp.Add(var.Key, var.Value);
            }
            foreach (KeyValuePair<string, IntVariables<ushort>> var in variables.dctWords)
            {
                temp.Add(var.Key, var.Value);
            }
            foreach (KeyValuePair<string, IntVariables<double>> var in variables.dctDoubles)
            {
                temp.Add(var.Key, var.Value);
            }
            foreach (KeyValuePair<string, IntVariables<uint>> var in variables.dctTimes)
            {
                temp.Add(var.Key, var.Value);
            }
            return temp;
        }
        /// <summary>
        /// Looks up each initial or initialEnclosing step in dctBooleans by its dctSteps key. This
        /// works because Get stored steps there under their Name; a key that differs from the
        /// step's Name raises KeyNotFoundException.
        /// </summary>
        public Dictionary<string, Variable> GetInitStep()
        {
            Dictionary<string, Variable> temp = new Dictionary<string, Variable>();
            foreach (KeyValuePair<string, Step> oEtape in variables.dctSteps)
            {
                if (oEtape.Value.TypeStep == Step.TypeS.initial)
                {
                    temp.Add(oEtape.Key, variables.dctBooleans[oEtape.Key]);
                }
                else if (oEtape.Value.TypeStep == Step.TypeS.initialEnclosing)
                {
                    temp.Add(oEtape.Key, variables.dctBooleans[oEtape.Key]);
                }
            }
            return temp;
        }
        /// <summary>
        /// Maps each initial or initialEnclosing step key to a two-item list: index 0 holds the
        /// names of its preceding transitions and index 1 those of its following ones, for example
        /// [{T1}, {T2, T3}]. Both branches build the same structure.
        /// </summary>
        public Dictionary<string, List<HashSet<string>>> GetTransitionsInitStep()
        {
            Dictionary<string, List<HashSet<string>>> temp = new Dictionary<string, List<HashSet<string>>>();
            foreach (KeyValuePair<string, Step> oEtape in variables.dctSteps)
            {
                if (oEtape.Value.TypeStep == Step.TypeS.initial)
                {
                    HashSet<string> Previous = new HashSet<string>();
                    foreach (Transition oTransition in oEtape.Value.lstTransitionPrecedente)
                    {
                        Previous.Add(oTransition.Name);
                    }
                    
                    HashSet<string> Next = new HashSet<string>();
                    foreach (Transition oTransition in oEtape.Value.lstTransitionSuivante)
                    {
                        Next.Add(oTransition.Name);
                    }

                    List<HashSet<string>> lst = new List<HashSet<string>>() { Previous, Next };

                    temp.Add(oEtape.Key, lst);
                }
                else if (oEtape.Value.TypeStep == Step.TypeS.initialEnclosing)
                {
                    HashSet<string> Previous = new HashSet<string>();
                    foreach (Transition oTransition in oEtape.Value.lstTransitionPrecedente)
                    {
                        Previous.Add(oTransition.Name);
                    }

                    HashSet<string> Next = new HashSet<string>();
                    foreach (Transition oTransition in oEtape.Value.lstTransitionSuivante)
                    {
                        Next.Add(oTransition.Name);
                    }

                    List<HashSet<string>> lst = new List<HashSet<string>>() { Previous, Next };

                    temp.Add(oEtape.Key, lst);
                }
            }
            return temp;
        }

        /// <summary>
        /// Merges one named variable into the model. A new name, absent from steps, inputs and
        /// outputs, is added to dct. A name already in outputs only, or in inputs only, instead
        /// updates that existing entry's Type and IO through PriorityType. A step name, or a name
        /// in both inputs and outputs, leaves everything unchanged.
        /// </summary>
        private void AddIOVariable(Variables oVariables, Dictionary<string, IOVariables> dct, KeyValuePair<string,IOVariables> var)
        {
            if (!oVariables.dctSteps.ContainsKey(var.Key) && !oVariables.dctInputs.ContainsKey(var.Key) && !oVariables.dctOutputs.ContainsKey(var.Key))
            {
                dct.Add(var.Key, var.Value);
            }
            else if (!oVariables.dctSteps.ContainsKey(var.Key) && !oVariables.dctInputs.ContainsKey(var.Key) && oVariables.dctOutputs.ContainsKey(var.Key))
            {
                // Example: dctOutputs holds v as (TypeShort, Output) and a receptivity reads v as
                // (TypeInt, Input); the entry becomes (TypeInt, Output) and v never enters
                // dctInputs.
                KeyValuePair <TypeEnum, IOEnum> priority = PriorityType(
                    new KeyValuePair<TypeEnum, IOEnum>(oVariables.dctOutputs[var.Key].Type, oVariables.dctOutputs[var.Key].IO),
                    new KeyValuePair<TypeEnum, IOEnum>(var.Value.Type, var.Value.IO));
                oVariables.dctOutputs[var.Key].Type = priority.Key;
                oVariables.dctOutputs[var.Key].IO = priority.Value;
            }
            else if (!oVariables.dctSteps.ContainsKey(var.Key) && oVariables.dctInputs.ContainsKey(var.Key) && !oVariables.dctOutputs.ContainsKey(var.Key))
            {
                KeyValuePair<TypeEnum, IOEnum> priority = PriorityType(
                    new KeyValuePair<TypeEnum, IOEnum>(oVariables.dctInputs[var.Key].Type, oVariables.dctInputs[var.Key].IO),
                    new KeyValuePair<TypeEnum, IOEnum>(var.Value.Type, var.Value.IO));
                oVariables.dctInputs[var.Key].Type = priority.Key;
                oVariables.dctInputs[var.Key].IO = priority.Value;
            }
        }
        /// <summary>
        /// IO becomes Output if either side is Output (written), and otherwise Input. The type becomes the widest one, in the order Double, Integer, Word, Boolean.
        /// For example, (Word, input) and (Integer, both) give (Integer, both).
        /// </summary>
        private KeyValuePair<TypeEnum, IOEnum> PriorityType(KeyValuePair<TypeEnum, IOEnum> type1, KeyValuePair<TypeEnum, IOEnum> type2)
        {
            IOEnum Type;
            // Only Output is kept; any other IO values on both sides yield Input.
            if (type1.Value == IOEnum.Output)
                Type = IOEnum.Output;
            else if (type2.Value == IOEnum.Output)
                Type = IOEnum.Output;
            else
                Type = IOEnum.Input;


            List<TypeEnum> list = new List<TypeEnum>() { type1.Key, type2.Key };
            TypeEnum varType;
            // Types are checked widest first; any type other than TypeDouble, TypeInt or TypeShort
            // on both sides falls back to TypeBool.
            if(list.Contains(TypeEnum.TypeDouble))
                varType = TypeEnum.TypeDouble;
            else if(list.Contains(TypeEnum.TypeInt))
                varType = TypeEnum.TypeInt;
            else if (list.Contains(TypeEnum.TypeShort))
                varType = TypeEnum.TypeShort;
            else
                varType = TypeEnum.TypeBool;


            return new KeyValuePair<TypeEnum, IOEnum>(varType, Type);
        }
        /// <summary>
        /// Copies dctEdges into a new map typed by the Variable base class.
        /// </summary>
        public Dictionary<string, Variable> GetEdges()
        {
            Dictionary<string, Variable> temp = new Dictionary<string, Variable>();

            foreach (KeyValuePair<string, IntVariables<bool>> var in variables.dctEdges)
            {
                temp.Add(var.Key, var.Value);
            }


            return temp;
        }

        /// <summary>
        /// Assigned only by Get; it is null before Get runs, so every reader above throws
        /// NullReferenceException until then.
        /// </summary>
        internal Variables variables;
    }


    /// <summary>
    /// Raised by Get when a step's name is already a key of dctBooleans.
    /// </summary>
    public class ErrorStepSameNameException : Exception
    {
        public ErrorStepSameNameException(String message) : base(message) { }
    }
}
