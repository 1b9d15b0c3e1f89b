/*
 * Runs the simulated PLC scan cycle: each Program call reads inputs into the variables, evaluates
 * every equation in list order, writes outputs and reports the finished cycle to the
 * UpdateVariables helper. Start-up and shutdown block on an auto-reset handle until that helper
 * calls back through OnNext. InitVariable supplies a boolean flag that stays true for the first
 * cycles after Reset and then falls.
 */
using Type;
using System.Collections.Generic;
using System.Threading;

namespace PlcSimulator
{
    class InitVariable : Variable
    {
        /// <summary>
        /// Number of SetValue calls still to skip before the flag is cleared.
        /// </summary>
        uint counter;

        public InitVariable(string Name, bool Forcing) : base(Name, TypeEnum.TypeBool, IOEnum.Output, Forcing)
        { }

        /// <summary>
        /// After Reset the first two calls only count down, 2 to 1 and 1 to 0, and the third sets
        /// Value to false; later calls keep it false.
        /// </summary>
        internal void SetValue()
        {
            if (counter > 0)
            {
                counter--;
                return;
            }
            Value = false;
        }

        public void Reset()
        {
            Value = true;
            counter = 2;
        }
    }


    //*************************

    class ProgramExecution : Synchronisation, System.IObserver<Synchronisation>
    {
        /// <summary>
        /// Auto-reset, so each Set from OnNext releases one waiting WaitOne in Initialisation or
        /// Stopping.
        /// </summary>
        readonly EventWaitHandle Sync;

        public Dictionary<string, Variable> Variables { get; }
        public List<Equation> Equations { get; }

        private readonly UpdateVariables varUpdate;

        public ProgramExecution(UpdateVariables varUpdate, Dictionary<string, Variable> Variables, List<Equation> Equations) : base(false)
        {
            Sync = new EventWaitHandle(false, EventResetMode.AutoReset);
            this.varUpdate = varUpdate;
            this.Variables = Variables;
            this.Equations = Equations;
        }

        protected override void Initialisation()
        {
            // The updater runs on its own thread, and the WaitOne keeps Initialisation from
            // returning until OnNext is called.
            new Thread(varUpdate.Run).Start();
            Sync.WaitOne();
        }

        protected override void Program()
        {
            // Read, evaluate, write: the equations see this cycle's inputs, and outputs are
            // written only after every equation has run.
            GetInputs();
            RunProgram();
            SetOutputs();
            varUpdate.OnNextRunning(0);
        }

        protected override void Stopping()
        {
            // Asks the updater to stop, then blocks until its OnNext arrives.
            varUpdate.OnNext(State.stopping);
            Sync.WaitOne();
        }

        //*************************

        void GetInputs()
        {

            EngineIO.MemoryMap.Instance.Update();
            foreach (Variable variable in Variables.Values)
                variable.UpdateInput();
        }

        void RunProgram()
        {
            foreach (Equation equation in Equations)
                equation.Update();
            // The init flag falls once the first cycles have run with it.
            foreach (Variable variable in Variables.Values)
                (variable as InitVariable)?.SetValue();
        }

        void SetOutputs()
        {
            foreach (Variable variable in Variables.Values)
                variable.UpdateOutput();
            EngineIO.MemoryMap.Instance.Update();
        }

        public void OnNext(Synchronisation value)
        {
            Sync.Set();
        }

        public void OnError(System.Exception error)
        { }

        public void OnCompleted()
        { }
    }
}
