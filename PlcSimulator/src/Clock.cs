/*
 * Drives a set of program objects from one timing thread: Run starts one thread per subscribed
 * program, then ticks every TimeMs milliseconds and hands each program the tick number. SetPause
 * and SetStop, called from other threads, change the shared state and release the Pause handle
 * that the loop parks on. Programs report back through OnNext when they park on a pause or stop,
 * and once all expected programs have reported, the simulation is told through ClkEvent. Programs
 * must be subscribed before Run, as threads are started only on its first pass.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace PlcSimulator
{
    class Clock : IObserver<Synchronisation>
    {
        readonly HashSet<Synchronisation> observers = new HashSet<Synchronisation>();
        /// <summary>
        /// Programs still expected to report since the last start, pause or stop broadcast;
        /// emptying it fires ClkEvent.
        /// </summary>
        private HashSet<Synchronisation> waitNotification = new HashSet<Synchronisation>();

        /// <summary>
        /// Auto-reset, so each Set releases exactly one WaitOne of the loop.
        /// </summary>
        readonly EventWaitHandle Pause = new EventWaitHandle(false, EventResetMode.AutoReset);
        readonly Mutex Mutex = new Mutex();

        readonly Simulation simulation;

        private readonly ushort TimeMs;

        private Synchronisation.State state;

        public Clock(Simulation simulation, ushort TimeMs)
        {
            this.simulation = simulation;
            this.TimeMs = TimeMs;
            state = Synchronisation.State.waiting;
        }

        public void Run()
        {
            long clockCounter = 0;
            
            Pause.Reset();
            while (state != Synchronisation.State.stopping)
            {
                if (state == Synchronisation.State.running)
                {
                    // A period is one sleep of TimeMs followed by the broadcast.
                    Thread.Sleep(TimeMs);
                    NotifyRunningAll(clockCounter);
                }
                else if (state == Synchronisation.State.pausing)
                {
                    NotifyAll(state);
                    Pause.WaitOne();
                }
                else if (state == Synchronisation.State.waiting)
                {
                    // The first pass starts every program thread and then parks as paused; leaving
                    // that pause needs SetPause(false). The state is paused before the programs
                    // start, as their answer may already call SetPause(false).
                    state = Synchronisation.State.pausing;
                    StartAll();
                    Pause.WaitOne();
                }
                // Also counted on parked passes, so tick numbers skip across a pause: sending 5,
                // pausing once and resuming gives 7 as the next tick.
                clockCounter++;
            }
            NotifyAll(state);
        }

        private void NotifyRunningAll(long counter)
        {
            foreach (var observer in observers)
            {
                observer.OnNextRunning(counter);
            }
        }

        private void NotifyAll(Synchronisation.State state)
        {
            // Rebuilt before notifying, since a program may report from its own thread before this
            // loop ends, and its report would be lost against an old set.
            waitNotification = new HashSet<Synchronisation>(observers);
            foreach (var observer in observers)
            {
                observer.OnNext(state);
            }
        }

        private void StartAll()
        {
            // Programs report once their Initialisation is done, so the set must be full before
            // any thread starts.
            waitNotification = new HashSet<Synchronisation>(observers);
            foreach (var observer in observers)
            {
                new Thread(observer.Run).Start(); ;
            }
        }

        internal void SetPause(bool paused)
        {
            if (state == Synchronisation.State.running & paused)
            {
                state = Synchronisation.State.pausing;
            }
            else if(state==Synchronisation.State.pausing && !paused)
            {
                state = Synchronisation.State.running;
                Pause.Set();
            }
            else if (state == Synchronisation.State.pausing & paused)
            {
                // Asking to pause while already paused lets the loop pass once more,
                // rebroadcasting the pause so each paused program runs one more cycle.
                Pause.Set();
            }
        }

        internal void SetStop()
        {
            state = Synchronisation.State.stopping;
            // Wakes a parked loop so it can leave and broadcast the stop.
            Pause.Set();
        }

        public void Subscribe(Synchronisation observer)
        {
            if (!observers.Contains(observer))
            {
                observers.Add(observer);
            }
        }

        public void OnNext(Synchronisation value)
        {
            // Reports arrive from several program threads; the mutex keeps each removal and its
            // zero check together.
            Mutex.WaitOne();
            if (waitNotification.Contains(value))
            {
                waitNotification.Remove(value);
                if (waitNotification.Count == 0)
                {
                    simulation.ClkEvent();
                }
            }
            Mutex.ReleaseMutex();
        }

        public void OnError(Exception error)
        {
        }

        public void OnCompleted()
        {
        }
    }
}
