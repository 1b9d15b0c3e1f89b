/*
 * Base for a program that runs on its own thread in step with the clock: Run calls Initialisation,
 * parks until the first tick, repeats Program once per tick until told to stop, then calls
 * Stopping. The clock thread drives it through OnNextRunning on each tick and OnNext with a pause
 * or stop, and the two threads meet on the ClkSync and Pause handles. The program reports itself
 * to its single observer when it parks on a pause and when it stops.
 */
using System;
using System.Threading;

namespace PlcSimulator
{
    abstract class Synchronisation : IObservable<Synchronisation>
    {
        internal enum State
        {
            waiting,
            running,
            pausing,
            stopping,
            error
        }

        /// <summary>
        /// Released once per tick; auto-reset, so several ticks arriving while Program is busy
        /// leave a single signal.
        /// </summary>
        readonly EventWaitHandle ClkSync = new EventWaitHandle(false, EventResetMode.AutoReset);

        readonly EventWaitHandle Pause = new EventWaitHandle(false, EventResetMode.AutoReset);

        IObserver<Synchronisation> observer;

        /// <summary>
        /// Last tick number written by the clock thread.
        /// </summary>
        private long ClockVal;
        private readonly bool syncExecptionEnable;
        private State state;

        protected abstract void Initialisation();

        protected abstract void Program();

        protected abstract void Stopping();

        internal Synchronisation(bool syncExecptionEnable)
        {
            this.syncExecptionEnable = syncExecptionEnable;
            state = State.waiting;
        }

        internal void Run()
        {
            Initialisation();

            state = State.pausing;
            observer.OnNext(this);
            Pause.WaitOne();

            long counter = 0;

            while (state != State.stopping)
            {
                Program();

                counter++;
                if (state == State.pausing)
                {
                    observer.OnNext(this);
                    Pause.WaitOne();
                    // Resynchronises the cycle count with the clock after a pause, so the overrun
                    // check starts from the current tick.
                    counter = ClockVal;
                }
                else
                {
                    ClkSync.WaitOne();
                }

                // Overrun example: resuming at 5, the cycle ends at 6 while ticks 6 and 7 have
                // both arrived; ClkSync holds one signal, ClockVal is 7, and the check fails.
                if (syncExecptionEnable && counter != ClockVal)
                {
                    state = State.error;
                    throw new Exception("XXX Le programme est trop lourd, la fréquence d'horloge ne peut pas être maintenu");
                }
            }

            Stopping();

            observer.OnNext(this);
        }

        public void OnNextRunning(long counter)
        {
            ClockVal = counter;
            if (state == State.running)
            {
                ClkSync.Set();
            }
            else if (state == State.pausing)
            {
                // Clears a tick signal left from before the pause so the first resumed cycle is
                // not released early.
                ClkSync.Reset();
                state = State.running;
                Pause.Set();
            }
        }

        public void OnNext(State clkState)
        {
            if (clkState == State.pausing)
            {
                if (state == State.running)
                {
                    Pause.Reset();
                    state = State.pausing;
                    ClkSync.Set();
                }
                else if (state == State.pausing)
                {
                    // A pause broadcast while already paused releases one cycle, which parks again
                    // at its end.
                    Pause.Set();
                }
                else if (state == State.waiting)
                {
                    state = State.pausing;
                }
            }

            if (clkState == State.stopping)
            {
                if (state == State.running)
                {
                    state = State.stopping;
                    ClkSync.Set();
                }
                else if (state == State.pausing)
                {
                    state = State.stopping;
                    Pause.Set();
                }
            }

            // A program in error reports itself again on each clock broadcast.
            if (state == State.error)
            {
                observer.OnNext(this);
            }
        }

        public IDisposable Subscribe(IObserver<Synchronisation> observer)
        {
            // Only the latest observer is kept; it must be set before Run.
            this.observer = observer;
            return new Unsubscriber<Synchronisation>(this.observer);
        }
    }
}
