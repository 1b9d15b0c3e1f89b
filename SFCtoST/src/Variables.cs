/*
 * Holds every table of one translation run: steps, transitions, grafcets, inputs and outputs,
 * internal variables by type, edges and timers. Grafcet.ToSt scans the step and transition tables
 * by grafcet id, so they must be filled before generation. ClearVariable empties all twelve
 * tables, and the form calls it before each new file is read.
 */
using System.Collections.Generic;
using Type;

namespace SFCtoST
{
    internal class Variables
    {
        public Dictionary<string, Step> dctSteps = new Dictionary<string, Step>();
        /// <summary>
        /// Keyed by the same string pair as Transition.IdUnique.
        /// </summary>
        public Dictionary<KeyValuePair<string, string>, Transition> dctTransitions = new Dictionary<KeyValuePair<string, string>, Transition>();
        /// <summary>
        /// Keyed by the grafcet's integer id.
        /// </summary>
        public Dictionary<int, Grafcet> dctGrafcet = new Dictionary<int, Grafcet>();
        public Dictionary<string, IOVariables> dctInputs = new Dictionary<string, IOVariables>();
        public Dictionary<string, IOVariables> dctOutputs = new Dictionary<string, IOVariables>();
        public Dictionary<string, IntVariables<int>> dctIntegers = new Dictionary<string, IntVariables<int>>();
        public Dictionary<string, IntVariables<double>> dctDoubles = new Dictionary<string, IntVariables<double>>();
        public Dictionary<string, IntVariables<bool>> dctBooleans = new Dictionary<string, IntVariables<bool>>();
        public Dictionary<string, IntVariables<ushort>> dctWords = new Dictionary<string, IntVariables<ushort>>();
        public Dictionary<string, IntVariables<uint>> dctTimes = new Dictionary<string, IntVariables<uint>>();
        public Dictionary<string, IntVariables<bool>> dctEdges = new Dictionary<string, IntVariables<bool>>();
        public Dictionary<string, PTimer> dctTimers = new Dictionary<string, PTimer>();
        public void ClearVariable()
        {
            dctOutputs.Clear();
            dctGrafcet.Clear();
            dctSteps.Clear();
            dctTransitions.Clear();
            dctInputs.Clear();
            dctIntegers.Clear();
            dctBooleans.Clear();
            dctDoubles.Clear();
            dctWords.Clear();
            dctTimes.Clear();
            dctTimers.Clear();
            dctEdges.Clear();
        }
    }
}
