using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Xml;

namespace SFCtoST
{
    /// <summary>
    /// Builds the steps, transitions and Grafcets from the chart XML into Variables, then links
    /// branches and jumps for each Grafcet.
    /// </summary>
    public class XMLReading
    {
        internal Variables Variables = new Variables();
        private readonly Dictionary<int, int> dctSequence = new Dictionary<int, int>();
        private readonly Dictionary<int, int> dctJump = new Dictionary<int, int>();
        /// <summary>
        /// lstHlink keeps the sequence ids as they were read; tempHlink holds copies at the same
        /// indexes that LinkEdition rewrites with the resolved ids. The two lists must stay
        /// aligned.
        /// </summary>
        private readonly List<Hlink> lstHlink = new List<Hlink>();
        private readonly List<Hlink> tempHlink = new List<Hlink>();
        private readonly HashSet<KeyValuePair<string, string>> idUnique = new HashSet<KeyValuePair<string, string>>();
        public bool erreur = false;

        /// <summary>
        /// Lecture du fichier xml provenant de SFCEdit
        /// </summary>
        /// <param name="fichier">le chemin du fichier XML</param>
        /// <param name="edgeFunction">Gestion des fonctions de front</param>
        public void Read(string fichier, bool edgeFunction)
        {
            XmlDocument xmlDoc = new XmlDocument();

            if (!string.IsNullOrEmpty(fichier))
            {
                if (File.Exists(fichier))
                {
                    xmlDoc.Load(fichier);
                    Grafcet grafcet = null;

                    Equation.Reset(edgeFunction);
                    XmlNode racine = xmlDoc.DocumentElement;

                    int isequence = 0;
                    int transition = 0;
                    int transitionSt = 0;

                    // Each Grafcet is stored and linked only when the next one starts, so the last
                    // Grafcet read is still pending after the traversal.
                    LectureRecursiveXML(racine, ref isequence, ref transition, ref transitionSt, Variables, ref grafcet);

                    try
                    {
                        // A file with no Grafcet element leaves grafcet null. The resulting
                        // exception, like any linking failure, is shown to the user and sets
                        // erreur instead of being thrown.
                        Variables.dctGrafcet.Add(grafcet.idunique, grafcet); // Ajout du dernier grafcet lu
                        LinkEdition(Variables); // Recherches des liens afin de matérialiser les conditions d'activation et de désactivation
                    }
                    catch (Exception)
                    {
                        MessageBox.Show("Vous avez un problème avec le fichier SFCedit, vérifier que vous avez selectionné le bon fichier xml");
                        erreur = true;
                    }
                }
                else
                {
                    throw new SFCFileNotFoundException(fichier);
                }
            }
            else
            {
                throw new SFCEmptyFileException();
            }
        }

        /// <summary>
        /// Lecture des nodes de SFCedit en récursive afin de recupérer le grafcet
        /// C'est le premier niveau des nodes
        /// </summary>
        /// <param name="node">Le node a traiter</param>
        /// <param name="isequence">Le compteur de sequence a incrementer</param>
        /// <param name="transition">Le compteur de transition a incrementer</param>
        /// <param name="oVariables">Le tableau des variables</param>
        private void LectureRecursiveXML(XmlNode node, ref int isequence, ref int transition, ref int transitionSt, Variables oVariables, ref Grafcet grafcet)
        {
            // Envoi la node en parcours pour l'analyse
            XmlNodeList nodes = node.ChildNodes;

            // Boucle des nodes detection du grafcet et des steps
            foreach (XmlNode child in nodes)
            {
                int id = 0;
                if (grafcet != null)
                {
                    // Stores and links the previous Grafcet before the next one starts, because
                    // the link, jump and sequence tables are shared and are cleared for each
                    // Grafcet.
                    oVariables.dctGrafcet.Add(grafcet.idunique, grafcet); // Ajout du grafcet precedemment créé
                    LinkEdition(oVariables);
                    id = grafcet.idunique;
                    transition = 0;
                }

                // Clear les variables pour traiter chaque grafcet individuellement
                lstHlink.Clear(); tempHlink.Clear(); dctJump.Clear();

                // Grafcet ids follow each other, starting at 1 for the first one.
                grafcet = new Grafcet(id + 1, child.Attributes["name"].InnerText, child.Attributes["type"].InnerText, child.Attributes["owner"].InnerText);

                dctSequence.Clear(); //nouveau Grafcet ou sous-programme

                if (child.ChildNodes.Count > 0)
                {
                    LectureRecursiveXMLSuite(child, ref isequence, ref transition, ref transitionSt, oVariables, ref grafcet);
                }
            }
        }

        /// <summary>
        /// Lecture des nodes du grafcet en cours et recuperation des infos dans les steps
        /// </summary>
        /// <param name="node">Le node a traiter</param>
        /// <param name="isequence">Le compteur de sequence a incrementer</param>
        /// <param name="transition">Le compteur de transition a incrementer</param>
        /// <param name="oVariables">Le tableau des variables</param>
        private void LectureRecursiveXMLSuite(XmlNode node, ref int isequence, ref int transition, ref int transitionSt, Variables oVariables, ref Grafcet grafcet)
        {
            // Envoi la node en parcours pour l'analyse
            XmlNodeList nodes = node.ChildNodes;

            // Boucle des node internes
            foreach (XmlNode child in nodes)
            {
                switch (child.Name)
                {
                    // Debut d'une nouvelle sequence => gestion du numero de sequence
                    case "sequence":

                        // Sequence ids come from the file. A duplicate id in one Grafcet throws,
                        // because dctSequence is only cleared when a new Grafcet starts.
                        isequence = Convert.ToInt32(child.Attributes["id"].InnerText);
                        dctSequence.Add(isequence, 0);

                        break;

                    // Node normal => recuperation du step afin de creer le step dans notre classe
                    case "step":

                        LectureStep(isequence, child, oVariables, ref grafcet);
                        // Counts the steps and transitions in each sequence. A count of zero marks
                        // an empty sequence that LinkEdition resolves through jumps and links.
                        dctSequence[isequence]++;

                        break;

                    // Node transition => => recuperation de la transition afin de creer la transition dans notre classe
                    case "transition":
                        // transition numbers each transition within its Grafcet. transitionSt is a
                        // global counter, used only to name transitions that do not follow a step
                        // directly.
                        transition++;
                        transitionSt++;
                        LectureTransition(isequence, child, transition, ref transitionSt, oVariables, ref grafcet);
                        dctSequence[isequence]++;
                        break;

                    // Boucle interne pour amelioration de la lecture de chaque node hlink (point d'entrée / sortie : || )
                    case "hlink":

                        LectureHlink(child, ref grafcet);

                        break;

                    case "jump":
                        LectureJump(child, oVariables, ref grafcet);
                        break;
                }

                // Le node a encore des éléments, on creer une nouvelle instance afin de scanner complètement la node
                if (child.ChildNodes.Count > 0 && child.Name == "sequence")
                {
                    LectureRecursiveXMLSuite(child, ref isequence, ref transition, ref transitionSt, oVariables, ref grafcet);
                }
            }
        }

        /// <summary>
        /// Ajout des étapes et transitions des points d'entrée et sorie 
        /// </summary>
        /// <param name="oVariables">Le tableau des variables</param>
        private void LinkEdition(Variables oVariables)
        {
            // For each branch link, resolves every sequence id to a non-empty sequence, drops the
            // -1 results, and wires the steps and transitions.
            foreach (Hlink Hlink in lstHlink)
            {
                int index = lstHlink.IndexOf(Hlink);
                tempHlink[index].seqid = LinkEdition(Hlink, Hlink.seqid);

                foreach (int val in Hlink.tabseqid)
                {
                    int index2 = tempHlink[index].tabseqid.IndexOf(val);
                    tempHlink[index].tabseqid[index2] = LinkEdition(Hlink, val);
                }

                tempHlink[index].tabseqid.RemoveAll(new Predicate<int>(Negative));

                UpdateLink(Hlink, oVariables);
            }
        }

        private bool Negative(int i)
        {
            if (i < 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Follows jumps and other links from an empty sequence until it reaches one that has
        /// elements. It returns -1 when a divergence OR or convergence OR loops back to another
        /// link's origin, and throws when no path is found.
        /// </summary>
        private int LinkEdition(Hlink hlink, int sequence)
        {
            bool init = (hlink.seqid == sequence);

            while (dctSequence[sequence] == 0)
            {
                Dictionary<int, int> dct;
                bool trouve = false;

                // A divergence reads jumps as from→to and a convergence reads them reversed; the
                // XOR with init flips this for the link's own origin sequence.
                if (((hlink.type == Hlink.Type.divOr || hlink.type == Hlink.Type.divAnd) ^ init))
                {
                    dct = new Dictionary<int, int>(dctJump);
                }
                else
                {
                    dct = new Dictionary<int, int>();
                    foreach (KeyValuePair<int, int> pair in dctJump)
                    {
                        dct[pair.Value] = pair.Key;
                    }
                }

                if (dct.ContainsKey(sequence))
                {
                    sequence = dct[sequence];
                    trouve = true;
                }
                else
                {
                    foreach (Hlink link in lstHlink)
                    {
                        if (hlink != link)
                        {
                            if (!init || hlink.type == Hlink.Type.convOr)
                            {
                                if (link.tabseqid.Contains(sequence))
                                {
                                    sequence = link.seqid;
                                    trouve = true;
                                    break;
                                }
                            }

                            if ((hlink.type == Hlink.Type.divOr || hlink.type == Hlink.Type.convOr) && !init)
                            {
                                if (sequence == link.seqid)
                                {
                                    return -1;
                                }
                            }
                        }
                    }
                }

                if (!trouve)
                {
                    throw new SFCUnlinkedSequenceException(Variables.dctGrafcet[hlink.grafcet].nom, sequence.ToString());
                }
            }

            return sequence;
        }

        private void UpdateLink(Hlink Hlink, Variables oVariables)
        {
            string unique;

            int index = lstHlink.IndexOf(Hlink);
            if (index == -1)
            {
                index = tempHlink.IndexOf(Hlink);
            }

            switch (tempHlink[index].type)
            {
                case Hlink.Type.divOr:
                    // A divergence OR links the last step of the origin sequence to the first
                    // transition of each branch.
                    unique = Convert.ToString(tempHlink[index].grafcet) + "_" + Convert.ToString(tempHlink[index].seqid);

                    //Recherche étape initiale
                    Step etape = oVariables.dctSteps[oVariables.dctGrafcet[tempHlink[index].grafcet].dctSequence[unique].LastElement().Value];

                    foreach (int divOr in tempHlink[index].tabseqid)
                    {
                        unique = Convert.ToString(tempHlink[index].grafcet) + "_" + Convert.ToString(divOr);
                        Transition trans = oVariables.dctTransitions[oVariables.dctGrafcet[tempHlink[index].grafcet].dctSequence[unique].FirstElement()];

                        // Ajouter en precedente etape init
                        //Ajout aussi en suivante pour la transition
                        AjoutEtape(ref trans, etape, "precedente");
                        AjoutTransition(ref etape, trans, "suivante");
                    }

                    break;
                case Hlink.Type.divAnd:
                    unique = Convert.ToString(tempHlink[index].grafcet) + "_" + Convert.ToString(tempHlink[index].seqid);
                    // A divergence AND links the last transition of the origin sequence to the
                    // first step of each branch.
                    Transition Trans = oVariables.dctTransitions[oVariables.dctGrafcet[tempHlink[index].grafcet].dctSequence[unique].LastElement()];

                    foreach (int divAnd in tempHlink[index].tabseqid)
                    {
                        unique = Convert.ToString(tempHlink[index].grafcet) + "_" + Convert.ToString(divAnd);
                        Step ToEtape = oVariables.dctSteps[oVariables.dctGrafcet[tempHlink[index].grafcet].dctSequence[unique].FirstElement().Value];

                        AjoutTransition(ref ToEtape, Trans, "precedente");
                        AjoutEtape(ref Trans, ToEtape, "suivante");
                    }

                    break;
                case Hlink.Type.convOr:
                    unique = Convert.ToString(tempHlink[index].grafcet) + "_" + Convert.ToString(tempHlink[index].seqid);
                    // A convergence OR links the last transition of each branch to the first step
                    // of the target sequence.
                    Step ToEt = oVariables.dctSteps[oVariables.dctGrafcet[tempHlink[index].grafcet].dctSequence[unique].FirstElement().Value];

                    foreach (int convOr in tempHlink[index].tabseqid)
                    {
                        unique = Convert.ToString(tempHlink[index].grafcet) + "_" + Convert.ToString(convOr);
                        Transition trans = oVariables.dctTransitions[oVariables.dctGrafcet[tempHlink[index].grafcet].dctSequence[unique].LastElement()];

                        AjoutEtape(ref trans, ToEt, "suivante");
                        AjoutTransition(ref ToEt, trans, "precedente");
                    }

                    break;
                case Hlink.Type.convAnd:
                    unique = Convert.ToString(tempHlink[index].grafcet) + "_" + Convert.ToString(tempHlink[index].seqid);
                    // A convergence AND links the last step of each branch to the first transition
                    // of the target, which is marked "conv and".
                    Trans = oVariables.dctTransitions[oVariables.dctGrafcet[tempHlink[index].grafcet].dctSequence[unique].FirstElement()];
                    Trans.Typeprecedent = "conv and";

                    foreach (int convAnd in tempHlink[index].tabseqid)
                    {
                        unique = Convert.ToString(tempHlink[index].grafcet) + "_" + Convert.ToString(convAnd);
                        Step FromEtape = oVariables.dctSteps[oVariables.dctGrafcet[tempHlink[index].grafcet].dctSequence[unique].LastElement().Value];

                        AjoutTransition(ref FromEtape, Trans, "suivante");
                        AjoutEtape(ref Trans, FromEtape, "precedente");
                    }

                    break;
            }
        }

        /// <summary>
        /// Creer l'étape a partir de la node pour la classe Step
        /// </summary>
        /// <param name="sequence">La séquence en cours</param>
        /// <param name="node">Le node en traitement</param>
        /// <param name="oVariables">Le tableau des variables</param>
        private void LectureStep(int sequence, XmlNode node, Variables oVariables, ref Grafcet grafcet)
        {
            Step Step = new Step
            {
                Name = node.Attributes["name"].InnerText
            };

            Step.SetType(node.Attributes["type"].InnerText);
            // The key is "<grafcet>_<sequence>" paired with the step name. GetIdUnique returns the
            // instance already stored for an equal pair.
            Step.idUnique = GetIdUnique(new KeyValuePair<string, string>(Convert.ToString(grafcet.idunique) + Convert.ToString('_') + Convert.ToString(sequence), Step.Name));
            Step.Sequence = sequence;
            Step.idGrafcet = grafcet.idunique;

            if (node.Attributes["activation_link"] != null && node.Attributes["activation_link"].InnerText == "true")
            {
                Step.activation_link = true;
            }

            if (node.ChildNodes.Count > 0)
            {
                foreach (XmlNode child in node.ChildNodes)
                {
                    XmlNode anode = child;

                    if (anode.Name == "action")
                    {
                        XmlNodeList actchild = anode.ChildNodes;
                        string text = "";
                        string condition = "";
                        string type = anode.Attributes["type"].InnerText;

                        foreach (XmlNode node2 in actchild)
                        {
                            switch (node2.Name)
                            {
                                case "text":
                                    text = node2.InnerXml;
                                    text = text.Replace("&gt;", ">").Replace("&lt;", "<");
                                    break;
                                case "condition":
                                    condition = node2.InnerXml;
                                    condition = condition.Replace("&gt;", ">").Replace("&lt;", "<");
                                    break;
                            }
                        }

                        Action Action;

                        if (type != "forcing order")
                        {
                            Action = new Action(text, condition, type);
                        }
                        else
                        {
                            Action = new ActionForcingOrder(text, condition, type);
                        }

                        Step.lstAction.Add(Action);
                    }
                }
            }

            // Ajout de l'etape en suivante de la transition
            if (oVariables.dctTransitions.Count > 0)
            {
                Transition LastTransition = new Transition();

                foreach (Transition val in oVariables.dctTransitions.Values)
                {
                    LastTransition = val;
                }

                if (LastTransition.Sequence == sequence && LastTransition.Grafcet == grafcet.idunique)
                {
                    LastTransition.LstFollowingStep.Add(Step);
                    Step.lstTransitionPrecedente.Add(LastTransition);
                }
            }

            grafcet.AddStep(Step, this);
            // Step names are global keys; the same name in two Grafcets throws here.
            oVariables.dctSteps.Add(Step.Name, Step);
        }

        /// <summary>
        /// Creer la transition a partir de la node pour la classe Transition
        /// </summary>
        /// <param name="sequence">La séquence en cours</param>
        /// <param name="node">Le node en traitement</param>
        /// <param name="oVariables">Le tableau des variables</param>
        private void LectureTransition(int sequence, XmlNode node, int transition, ref int transitionSt, Variables oVariables, ref Grafcet grafcet)
        {
            Transition Transition = new Transition();
            XmlNodeList action = node.ChildNodes;

            // Transitions are keyed as "T_<number>" within their sequence; LectureJump relies on
            // this "T_" prefix.
            Transition.IdUnique = GetIdUnique(new KeyValuePair<string, string>(Convert.ToString(grafcet.idunique) + "_" + Convert.ToString(sequence), "T_" + Convert.ToString(transition)));
            Transition.Name = "FT" + Convert.ToString(transitionSt);
            Transition.Sequence = sequence;
            Transition.Grafcet = grafcet.idunique;

            // On boucle le node pour rechercher differentes infos
            foreach (XmlNode child in action)
            {
                switch (child.Name)
                {
                    // Recherche du texte de la transition (dans la node). Premier cas large si plusieurs conditions dans la node.
                    case "condition":
                        string texttrans = child.InnerXml;
                        texttrans = texttrans.Replace("&gt;", ">").Replace("&lt;", "<");

                        Transition.Receptivite = new Equation(texttrans);

                        break;
                    case "action":

                        string text = string.Empty;
                        string cond = string.Empty;
                        string type = child.Attributes["type"].InnerText;

                        foreach (XmlNode childaction in child)
                        {
                            switch (childaction.Name)
                            {
                                case "text":
                                    text = childaction.InnerXml;
                                    text = text.Replace("&gt;", ">").Replace("&lt;", "<");
                                    break;
                                case "condition":
                                    cond = childaction.InnerXml;
                                    cond = cond.Replace("&gt;", ">").Replace("&lt;", "<");
                                    break;
                            }
                        }

                        Action Action;

                        if (type != "forcing order")
                            Action = new Action(text, cond, type);
                        else
                            Action = new ActionForcingOrder(text, cond, type);

                        Transition.LstAction.Add(Action);

                        break;
                }
            }

            if (oVariables.dctSteps.Count > 0)
            {
                Step laststep = new Step();

                foreach (Step val in oVariables.dctSteps.Values)
                {
                    laststep = val;
                }
                if (laststep.Sequence == sequence && grafcet.idunique == laststep.idGrafcet)
                {

                    laststep.lstTransitionSuivante.Add(Transition);
                    Transition.LstPreviousStep.Add(laststep);

                    // A transition right after a step is named from that step, and the global
                    // counter is taken back so no number is used up.
                    Transition.Name = "FT" + laststep.Name;

                    transitionSt--;
                }
            }

            oVariables.dctTransitions.Add(Transition.IdUnique, Transition);
            grafcet.AddTransition(Transition);
        }

        /// <summary>
        /// Creer l'Hlink qui sont des points d'entrées /sortie depuis node
        /// </summary>
        /// <param name="node">Le node en traitement</param>
        private void LectureHlink(XmlNode node, ref Grafcet grafcet)
        {
            Hlink Hlink = new Hlink();
            Hlink tempHlink = new Hlink();

            Hlink.tabseqid = new List<int>();
            tempHlink.tabseqid = new List<int>();

            Hlink.SetType(node.Attributes["type"].InnerText);
            tempHlink.SetType(node.Attributes["type"].InnerText);

            Hlink.seqid = int.Parse(node.Attributes["seqid"].InnerText);
            tempHlink.seqid = int.Parse(node.Attributes["seqid"].InnerText);

            Hlink.grafcet = grafcet.idunique;
            tempHlink.grafcet = grafcet.idunique;

            XmlNodeList list = node.ChildNodes;

            foreach (XmlNode nodeint in list)
            {
                // Every child node of the link must carry a seqid attribute; otherwise int.Parse
                // or the attribute access throws.
                Hlink.tabseqid.Add(int.Parse(nodeint.Attributes["seqid"].InnerText));
                tempHlink.tabseqid.Add(int.Parse(nodeint.Attributes["seqid"].InnerText));
            }

            lstHlink.Add(Hlink);
            this.tempHlink.Add(tempHlink);
        }

        /// <summary>
        /// Créer les jump pour les appeler quand le Hlink de type converg ou est en place et pour le mettre 
        /// a la place de converg ou si besoin
        /// </summary>
        /// <param name="node">Le node en traitement</param>
        /// <param name="oVariables">Le tableau des variables</param>
        private void LectureJump(XmlNode node, Variables oVariables, ref Grafcet grafcet)
        {
            int seqFrom;
            int seqTo;
            seqFrom = int.Parse(node.Attributes["seqid_from"].InnerText);
            seqTo = int.Parse(node.Attributes["seqid_to"].InnerText);

            // At most one jump per source sequence is allowed in each Grafcet; a second one
            // throws.
            dctJump.Add(seqFrom, seqTo);

            // A jump to its own sequence closes a loop: the last element is linked back to the
            // first, which must be a step or a transition.
            if (seqFrom == seqTo)
            {
                string sequence = Convert.ToString(grafcet.idunique) + "_" + Convert.ToString(seqFrom);
                KeyValuePair<string, string> last = grafcet.dctSequence[sequence].LastElement();
                KeyValuePair<string, string> first = grafcet.dctSequence[sequence].FirstElement();

                string l = last.Value;
                string f = first.Value;

                // Only the step names that start with "X" are accepted here as step ends.
                if (l.StartsWith("T_") && f.Substring(0, 1) == "X")
                {
                    oVariables.dctSteps[f].lstTransitionPrecedente.Add(oVariables.dctTransitions[last]);
                    oVariables.dctTransitions[last].LstFollowingStep.Add(oVariables.dctSteps[f]);
                }
                else if (f.StartsWith("T_") && l.Substring(0, 1) == "X")
                {
                    oVariables.dctTransitions[first].LstPreviousStep.Add(oVariables.dctSteps[l]);
                    oVariables.dctSteps[l].lstTransitionSuivante.Add(oVariables.dctTransitions[first]);
                }
                else
                {
                    MessageBox.Show("erreur");
                }
            }
            else if (seqFrom != seqTo && dctSequence[seqFrom] != 0 && dctSequence[seqTo] != 0)
            {
                string sequence = Convert.ToString(grafcet.idunique) + "_" + Convert.ToString(seqFrom);
                KeyValuePair<string, string> last = grafcet.dctSequence[sequence].LastElement();
                sequence = Convert.ToString(grafcet.idunique) + "_" + Convert.ToString(seqTo);
                KeyValuePair<string, string> first = grafcet.dctSequence[sequence].FirstElement();

                string l = last.Value;
                string f = first.Value;

                if (l.StartsWith("T_") && f.Substring(0, 1) == "X")
                {
                    oVariables.dctSteps[f].lstTransitionPrecedente.Add(oVariables.dctTransitions[last]);
                    oVariables.dctTransitions[last].LstFollowingStep.Add(oVariables.dctSteps[f]);
                }
                else if (f.StartsWith("T_") && l.Substring(0, 1) == "X")
                {
                    oVariables.dctTransitions[first].LstPreviousStep.Add(oVariables.dctSteps[l]);
                    oVariables.dctSteps[l].lstTransitionSuivante.Add(oVariables.dctTransitions[first]);
                }
                else
                {
                    MessageBox.Show("erreur");
                }
            }
        }

        /// <summary>
        /// Ajoute l'étape en précédente ou en suivante pour la transition
        /// </summary>
        /// <param name="trans">La transition concernée</param>
        /// <param name="etape">L'étape a ajouter</param>
        /// <param name="type">Le type de recherche ( précedent / suivant )</param>
        private void AjoutEtape(ref Transition trans, Step etape, string type)
        {
            // Selon le type souhaité il ajoute l'étape en précédente ou en suivante
            if (type == "precedente")
            {
                // Adds each step at most once, so repeated linking through several paths does not
                // create duplicates.
                if (!trans.LstPreviousStep.Contains(etape))
                {
                    trans.LstPreviousStep.Add(etape);
                }
            }
            else
            {
                if (!trans.LstFollowingStep.Contains(etape))
                {
                    trans.LstFollowingStep.Add(etape);
                }
            }
        }

        /// <summary>
        /// Ajoute la transition en précédente ou en suivante pour l'étape
        /// </summary>
        /// <param name="etp">L'étape concernée</param>
        /// <param name="trans">La transition a ajouter</param>
        /// <param name="type">Le type de recherche ( précedente / suivante )</param>
        private void AjoutTransition(ref Step etp, Transition trans, string type)
        {
            // Ajout de la transition en precedente ou suivante selon le type
            if (type == "precedente")
            {
                if (!etp.lstTransitionPrecedente.Contains(trans))
                {
                    etp.lstTransitionPrecedente.Add(trans);
                }
            }
            else
            {
                if (!etp.lstTransitionSuivante.Contains(trans))
                {
                    etp.lstTransitionSuivante.Add(trans);
                }
            }
        }

        /// <summary>
        /// Gère la création des step et transition id unique
        /// </summary>
        /// <param name="id">l'id de l'étape ou de la transition</param>
        /// <returns>l'id de l'étape ou de la transition</returns>
        public KeyValuePair<string, string> GetIdUnique(KeyValuePair<string, string> id)
        {
            foreach (KeyValuePair<string, string> unique in idUnique)
            {
                if (unique.Key == id.Key && unique.Value == id.Value)
                {
                    return unique;
                }
            }

            idUnique.Add(id);
            return id;
        }
    }
}
