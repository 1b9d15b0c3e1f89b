using System.Collections.Generic;
using ParserClass;
using Type;

namespace SFCtoST
{
    /// <summary>
    /// Class de définition d'une action
    /// </summary>
    public class Action
    {
        /// <summary>
        /// A typeAction string that matches no case leaves TypeAction at its default value, normal.
        /// </summary>
        public Action(string txtAction, string txtCondition, string typeAction)
        {
            TxtAction = txtAction;
            TxtCondition = txtCondition;

            switch (typeAction)
            {
                case "normal":
                    TypeAction = Type.normal;
                    break;
                case "on act":
                    TypeAction = Type.onAct;
                    break;
                case "on deact":
                    TypeAction = Type.onDeact;
                    break;
                case "conditional":
                    TypeAction = Type.conditional;
                    break;
                case "on event":
                    TypeAction = Type.onEvent;
                    break;
                case "forcing order":
                    TypeAction = Type.forcingOrder;
                    break;


            }

            EqAction = new Equation(txtAction);
            if (!string.IsNullOrEmpty(txtCondition))
            {
                // EqCondition stays null when the condition is empty. The onEvent and conditional
                // branches of ToSt read it, so those types expect a non-empty condition.
                EqCondition = new Equation(txtCondition);
            }
            // Forcing orders are handled by ActionForcingOrder, so they get empty inputs and
            // timers and no output.
            if (TypeAction != Type.forcingOrder)
            {
                Inputs = GetInputs();
                Output = GetOutput();
                Timers = GetTimers();
            }
            else
            {
                Inputs = new Dictionary<string, IOVariables>();
                Output = null;
                Timers = new Dictionary<string, PTimer>();
            }
        }

        /// <summary>
        /// Une étape et les actions récupérées en que paramètre pour la fonction.
        /// Remplit les dictionnaires donnés en variable
        /// Retourne le code de la commande en ST
        /// </summary>
        internal string ToSt(Step etape, Dictionary<string, List<string>> dctActions, Variables oVariables)
        {
            // An assignment (":=") is emitted inline. A bare action name is not emitted here;
            // instead its activating condition is appended to dctActions under the action text, so
            // the caller can combine the conditions. For example, steps X1 and X3 both driving M
            // give dctActions["M"] = ["X1", "X3"].
            string st = "";
            switch (TypeAction)
            {
                case Type.onAct:
                    // onAct fires on the preceding transitions, and onDeact fires on the following
                    // transitions, not on the step variable itself.
                    st += "IF " + Step.LstTransitionToSt(etape.lstTransitionPrecedente) + " THEN \r\n";
                    st += "    " + EqAction.ToSt(oVariables) + ";\r\n";
                    st += "END_IF;\r\n\r\n";
                    break;
                case Type.onDeact:
                    st += "IF " + Step.LstTransitionToSt(etape.lstTransitionSuivante) + " THEN \r\n";
                    st += "    " + EqAction.ToSt(oVariables) + ";\r\n";
                    st += "END_IF;\r\n\r\n";
                    break;
                case Type.onEvent:
                    st += "IF " + etape.Name + " AND " + St.AddPatenthesis(EqCondition.ToSt(oVariables)) + " THEN \r\n";
                    st += "    " + EqAction.ToSt(oVariables) + ";\r\n";
                    st += "END_IF;\r\n\r\n";
                    break;
                case Type.conditional:
                    if (TxtAction.Contains(":="))
                    {
                        st += "IF " + etape.Name + " AND " + St.AddPatenthesis(EqCondition.ToSt(oVariables)) + " THEN \r\n";
                        st += "    " + EqAction.ToSt(oVariables) + ";\r\n";
                        st += "END_IF;\r\n\r\n";
                    }
                    else
                    {
                        if (dctActions.ContainsKey(TxtAction))
                        {
                            dctActions[TxtAction].Add(etape.Name + " AND " + St.AddPatenthesis(EqCondition.ToSt(oVariables)));
                        }
                        else
                        {
                            List<string> lst = new List<string>() { etape.Name + " AND " + St.AddPatenthesis(EqCondition.ToSt(oVariables)) };
                            dctActions.Add(TxtAction, lst);
                        }
                    }
                    break;
                case Type.forcingOrder:
                    // Forcing orders produce no code here; their effect is generated through
                    // DesactSetOn, ForcingOn, DesactSetOff and ForcingOff.
                    break;

                default:
                    if (TxtAction.Contains(":="))
                    {
                        st += "IF " + etape.Name + " THEN \r\n";
                        st += "    " + EqAction.ToSt(oVariables) + ";\r\n";
                        st += "END_IF;\r\n\r\n";
                    }
                    else
                    {
                        if (dctActions.ContainsKey(TxtAction))
                        {
                            dctActions[TxtAction].Add(etape.Name);
                        }
                        else
                        {
                            List<string> lst = new List<string>() { etape.Name };
                            dctActions.Add(TxtAction, lst);
                        }
                    }
                    break;
            }
            return st;
        }

        /// <summary>
        /// Prend en paramètre une transition et retourne le code ST des actions de la transition
        /// </summary>
        internal string ToSt(Transition transition, Variables oVariables)
        {
            string st = "";
            switch (TypeAction)
            {
                case Type.onEvent:
                // On a transition, onEvent and conditional share the same guarded form. Every
                // other type runs whenever the transition fires.
                case Type.conditional:
                    st += "IF " + transition.Name + " AND " + St.AddPatenthesis(EqCondition.ToSt(oVariables)) + " THEN \r\n";
                    st += "    " + EqAction.ToSt(oVariables) + ";\r\n";
                    st += "END_IF;\r\n\r\n";
                    break;

                default:
                    st += "IF " + transition.Name + " THEN \r\n";
                    st += "    " + EqAction.ToSt(oVariables) + ";\r\n";
                    st += "END_IF;\r\n\r\n";
                    break;
            }
            return st;
        }

        /// <summary>
        /// Retourne un dictionnaire avec les prédicats membres des équations qui sont des entrées
        /// </summary>
        private Dictionary<string, IOVariables> GetInputs()
        {
            Dictionary<string, IOVariables> dct = new Dictionary<string, IOVariables>();
            if (EqCondition != null)
            {
                foreach (var pair in EqCondition.GetInputs())
                {
                    dct.Add(pair.Key, pair.Value);
                }
            };
            // Action inputs are collected only for assignments, because a bare action text is
            // itself the output.
            if (TxtAction.Contains(":="))
            {
                foreach (var pair in EqAction.GetInputs())
                {
                    if (!dct.ContainsKey(pair.Key))
                    {
                        dct.Add(pair.Key, pair.Value);
                    }
                }
            }
            return dct;
        }

        /// <summary>
        /// Retourne la variable output de l'action
        /// </summary>
        private IOVariables GetOutput()
        {
            IOVariables output = EqAction.GetOutput();
            // An output that its own equation also reads becomes both.
            if (output.IO == IOEnum.Input)
                output.IO = IOEnum.Output;
            return output;
        }

        /// <summary>
        /// Retourne un dictionnaire avec les timers des équations de l'action
        /// </summary>
        private Dictionary<string, PTimer> GetTimers()
        {
            Dictionary<string, PTimer> dct = new Dictionary<string, PTimer>();
            if (EqCondition != null)
            {
                foreach (var pair in EqCondition.GetTimers())
                {
                    dct.Add(pair.Key, pair.Value);
                }
            };
            if (TxtAction.Contains(":="))
            {
                foreach (var pair in EqAction.GetTimers())
                {
                    if (!dct.ContainsKey(pair.Key))
                    {
                        dct.Add(pair.Key, pair.Value);
                    }
                }
            }
            return dct;
        }
        public enum Type
        {
            normal,
            onAct,
            onDeact,
            conditional,
            onEvent,
            forcingOrder,
        }


        /// <summary>
        /// Type de l'action enumère parmi ceux proposés par le langage sfc
        /// </summary>
        public Type TypeAction { get; }
        /// <summary>
        /// Texte de l'équation
        /// </summary>
        public string TxtCondition { get; }
        /// <summary>
        /// équation de la formule d'assignement de l'action 
        /// </summary>
        public string TxtAction { get; set; }
        /// <summary>
        /// une equation correspondant à une condition
        /// </summary>
        private Equation EqCondition { get; }
        /// <summary>
        /// une equation correspondant à une action
        /// </summary>
        private Equation EqAction { get; }
        /// <summary>
        /// Variables entrée de l'action
        /// </summary>
        internal Dictionary<string, IOVariables> Inputs { get; set; }
        /// <summary>
        /// Variable de sortie de l'action
        /// </summary>
        internal IOVariables Output { get; set; }
        /// <summary>
        /// Timer de l'action
        /// </summary>
        internal Dictionary<string, PTimer> Timers { get; set; }
    }

    public class ActionForcingOrder : Action
    {
        /// <summary>
        /// Liste des étapes dont on fait l'action
        /// </summary>
        internal HashSet<Step> ListStep { get; set; } 


        /// <summary>
        /// Explication de structure de l'action de forcage d'ordre
        /// </summary>
        /*
            L'action de forçage d’ordre permet de réinitialiser un graphe séquentiel.
            Une analyse statique nous permettra de savoir si le graphe doit démarrer
            à désactivé, à activé en cours ou à activé à l’état initial.Un graphe
            peut avoir plusieurs états initiaux, il ne saura pas sur lequel démarrer.
            Il faut donc fournir les états initiaux à la fonction.L'action de forçage
            d'ordre à donc une syntaxe écrit entre accolades :

                Fonction({ETAPE1, ETAPE2}) : Nous fournissons les étapes en écrivant l'indice
                Fonction(*) : Nous démarrons le graphe sans changer l’état des étapes en cours d’activation


            Prend une condition pour le démarrage de la fonction 

            Le fonctionnement d’une action de forçage d’ordre se décompose en deux parties,
            dans la première nous validons que nous avons forcé l’ordre dans le précédent
            cycle ; dans la seconde partie, si nous avons forcé l’ordre, nous l’exécutons,
            sinon nous vérifions si elle est vraie.

            Le démarrage d’un graphe est décomposé en quatre étapes :
            -	Mettre à faux la variable interne de contrôle
                Si le graphe n’a pas démarré au dernier cycle, tournez la variable interne du
                graphe forçage d’ordre à faux.
            -	Vérification de la condition de démarrage
                Si la variable interne de l’action forçage d’ordre est à vraie dans l’état actif
                du graphe qui demande le forçage d’ordre, alors nous sommes au deuxième cycle après la demande.
            -	Activation en fonction de l’action
                Activation des étapes en fonction de la demande
            -	Désactivation en cas de non condition
                Vérifier si les étapes sont désactivées, si elle doivent l’être 
         */
        public ActionForcingOrder(string txtAction, string txtCondition, string TypeAction) : base(txtAction, txtCondition, TypeAction)
        {
            // The braces are checked on the raw text. The exception reports TxtAction, which the
            // base constructor has already set to that raw text.
            if (!txtAction.Contains("{") || !txtAction.Contains("}"))
            {
                throw new SFCForcingOrderBracketException(TxtAction);
            }

            // Spaces are removed before parsing, so "G1 { 2 , 5 }" becomes "G1{2,5}" with content
            // "2,5".
            TxtAction = txtAction.Replace(" ", "");
            int start = TxtAction.IndexOf("{");
            int end = TxtAction.LastIndexOf("}");
            // Any content other than empty, "*" or "INIT" (matched case-insensitively) is treated
            // as an explicit step list.
            _TypeForcing = TypeForcing.explicitStep;
            switch (TxtAction.Substring(start + 1, end - start - 1).ToUpper())
            {
                case "":
                    _TypeForcing = TypeForcing.empty;
                    break;
                case "*":
                    _TypeForcing = TypeForcing.currentStep;
                    break;
                case "INIT":
                    _TypeForcing = TypeForcing.initialStep;
                    break;
            }
        }

        /// <summary>
        /// Liste les étapes que l'on doit activer dans le graphe fourni dans l'action
        /// </summary>
        internal void SetReferences(Variables oVariables, Step linkedStep)
        {
            int start = TxtAction.IndexOf("{");

            Grafcet grafcet = null;
            foreach (var pair in oVariables.dctGrafcet)
            {
                // The grafcet name is the text before "{", and the first match wins. This action
                // is also registered on that grafcet so that the four condition builders can find
                // it.
                if (pair.Value.nom == TxtAction.Substring(0, start))
                {
                    grafcet = pair.Value;
                    pair.Value.lstForcingSteps.Add(new KeyValuePair<ActionForcingOrder, Step>(this, linkedStep));
                    break;
                }
            }
            if (grafcet == null)
            {
                throw new SFCForcingOrderUnknownGrafcetException(TxtAction, TxtAction.Substring(0, start));
            }

            // For the empty and currentStep types, ListStep stays empty.
            ListStep = new HashSet<Step>();
            if (_TypeForcing == TypeForcing.explicitStep)
            {
                //Ajoute les étapes que l'on doit activer dans cette action
                int end = TxtAction.LastIndexOf("}");
                Parser<string> parser = new Parser<string>("ETAPES");
                parser.AddSeparator("VIRGULE", ",");
                parser.AddBlank(" ");
                var p = parser.Parse(TxtAction.Substring(start + 1, end - start - 1));
                var endpoints = Parser<string>.GetCategory<string>("ETAPES", p);

                string errStep = "";
                foreach (string oEndPoint in endpoints)
                {
                    bool FoundStep = false;
                    foreach (var pair in oVariables.dctSteps)
                    {
                        // Indices are prefixed with "X", so "2" matches step "X2". All misses are
                        // collected before throwing, for example "X7, X9".
                        if (pair.Value.Name == "X" + oEndPoint)
                        {
                            FoundStep = true;
                            ListStep.Add(pair.Value);
                            break;
                        }
                    }
                    if (!FoundStep)
                    {
                        errStep += "X" + oEndPoint + ", ";
                    }
                }
                if (errStep != "")
                {
                    throw new SFCForcingOrderUnknownStepException(TxtAction, errStep.Substring(0, errStep.Length - 2));
                }
            }
            else if (_TypeForcing == TypeForcing.initialStep)
            {
                foreach (var pair in oVariables.dctSteps)
                {
                    // INIT selects every initial and initialEnclosing step of the target grafcet.
                    if (grafcet.idunique == pair.Value.idGrafcet)
                    {
                        if (pair.Value.TypeStep == Step.TypeS.initial || pair.Value.TypeStep == Step.TypeS.initialEnclosing)
                        {
                            ListStep.Add(pair.Value);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Explication de description du forçage d'ordre
        /// Brief : code ST qui permet d'activer le forçage d'ordre
        /// En detail : Deux choses se passent lors de la demande du forçage d'ordre d'un graphe
        ///     -Il y a une action de forçage qui démarre
        ///     -La désactivation de toutes les étapes sauf les étapes fournies au forçage sauf si l'action est du type *
        /// Pour le démarrage de la fonction : On vérifie que nous ne sommes pas en forçage d'ordre actuellement et ensuite que la condition de démarrage est vérifiée
        /// Pour la désactivation : Nous vérifions que nous sommes dans le deuxième cycle du forçage d'ordre (ou nous aurons mit la variable interne à vrai)
        ///     Puis si nous ne sommes pas dans le type *, alors nous désactivons les étapes en fonction 
        /// La désactivation en forçage d'ordre continue :
        ///     C'est simplement l'application de la fonction via les conditions DesactSetOn DesactSetOff ForcingOn ForcingOff
        /// </summary>
        internal static string DesactSetOn(Step currentStep, Grafcet grafcet)
        {
            // Returns the OR of the linking step names of the forcing orders that must deactivate
            // currentStep. These are explicit or INIT orders that do not list it, plus every * or
            // empty order. For example, an INIT order from X4 listing this step and a * order from
            // X6 give "X6". An empty result means no such order.
            if(grafcet.lstForcingSteps.Count == 0)
            {
                return "";
            }
            string ST = "";
            foreach(var pair in grafcet.lstForcingSteps)
            {
                if (pair.Key._TypeForcing == TypeForcing.initialStep || pair.Key._TypeForcing == TypeForcing.explicitStep)
                {
                    if (!pair.Key.ListStep.Contains(currentStep))
                    {
                        ST += pair.Value.Name + " OR ";
                    }
                }
                else
                {
                    ST += pair.Value.Name + " OR ";
                }
            }
            if (ST != "")
            {
                // Removes the trailing " OR " (4 characters).
                ST = ST.Substring(0, ST.Length - 4);
            }
            return ST;
        }
        /// <summary>
        /// Only explicit or INIT orders that list currentStep force it on.
        /// </summary>
        internal static string ForcingOn(Step currentStep, Grafcet grafcet)
        {
            if (grafcet.lstForcingSteps.Count == 0)
            {
                return "";
            }
            string ST = "";
            foreach (var pair in grafcet.lstForcingSteps)
            {
                if (pair.Key._TypeForcing == TypeForcing.initialStep || pair.Key._TypeForcing == TypeForcing.explicitStep)
                {
                    if (pair.Key.ListStep.Contains(currentStep))
                    {
                        ST += pair.Value.Name + " OR ";
                    }
                }
            }
            if (ST != "")
            {
                ST = ST.Substring(0, ST.Length - 4);
            }
            return ST;
        }
        /// <summary>
        /// * orders and any order listing currentStep switch the deactivation off. Empty orders
        /// that do not list the step never appear here.
        /// </summary>
        internal static string DesactSetOff(Step currentStep, Grafcet grafcet)
        {
            if (grafcet.lstForcingSteps.Count == 0)
            {
                return "";
            }
            string ST = "";
            foreach (var pair in grafcet.lstForcingSteps)
            {
                if (pair.Key._TypeForcing == TypeForcing.currentStep)
                {
                    ST += pair.Value.Name + " OR ";
                }
                else
                {
                    if (pair.Key.ListStep.Contains(currentStep))
                    {
                        ST += pair.Value.Name + " OR ";
                    }
                }
            }
            if (ST != "")
            {
                ST = ST.Substring(0, ST.Length - 4);
            }
            return ST;
        }
        /// <summary>
        /// Every non-* order that does not list currentStep forces it off. Because its ListStep is
        /// empty, this includes empty orders.
        /// </summary>
        internal static string ForcingOff(Step currentStep, Grafcet grafcet)
        {

            if (grafcet.lstForcingSteps.Count == 0)
            {
                return "";
            }
            string ST = "";
            foreach (var pair in grafcet.lstForcingSteps)
            {
                if (pair.Key._TypeForcing != TypeForcing.currentStep)
                {
                    if (!pair.Key.ListStep.Contains(currentStep))
                    {
                        ST += pair.Value.Name + " OR ";
                    }
                }
            }
            if (ST != "")
            {
                ST = ST.Substring(0, ST.Length - 4);
            }
            return ST;
        }

        private readonly TypeForcing _TypeForcing;
        private enum TypeForcing
        {
            explicitStep,
            empty,
            currentStep,
            initialStep,
        }
    }
}
