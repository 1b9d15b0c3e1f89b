/*
 * Publishes variable values to its observers as a clock-driven program with the overrun check
 * turned off: the first cycle sends every variable, later cycles only those whose StringValue
 * differs from the text last sent. VariablesValues holds that last-sent text, and SetVariables
 * must fill it before the program thread starts. ManualUpdate pushes one named variable at once,
 * outside the clock cycle.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PlcSimulator
{
    internal class UpdateVariables : Synchronisation , IObservable<object>
    {
        Dictionary<string, Variable> Variables;

        Dictionary<Variable, string> VariablesValues;

        readonly HashSet<IObserver <object>> observers = new HashSet<IObserver<object>>();

        internal UpdateVariables() : base(false)
        {
        }

        internal void SetVariables(Dictionary<string, Variable> variables)
        {
            Variables = variables;
            VariablesValues = new Dictionary<Variable, string>();
            foreach (Variable variable in variables.Values)
            {
                // null marks a variable as never sent.
                VariablesValues.Add(variable, null);
            }
        }

        protected override void Initialisation()
        {
            // Its result is unused; the full set built below is sent instead.
            CheckUpdate();
            HashSet<KeyValuePair<string, string>> values = new HashSet<KeyValuePair<string, string>>();
            foreach (var item in VariablesValues)
            {
                values.Add(new KeyValuePair<string, string>(item.Key.Name, item.Key.StringValue));
            }
            SendValues(values);
        }

        protected override void Program()
        {
            SendValues(CheckUpdate());
        }

        protected override void Stopping()
        {
            
        }

        internal void ManualUpdate(string var)
        {
            if (Variables.ContainsKey(var))
            {
                // Recorded as sent, so the next cycle skips it unless it changes again.
                VariablesValues[Variables[var]] = Variables[var].StringValue;
                HashSet<KeyValuePair<string, string>> values = new HashSet<KeyValuePair<string, string>>() { new KeyValuePair<string, string>(var, Variables[var].StringValue) };

                foreach (var observer in observers)
                {
                    observer.OnNext(values);
                }
            }
        }

        internal HashSet<KeyValuePair<string,string>> CheckUpdate()
        {
            var values = new HashSet<KeyValuePair<string, string>>();
            foreach (var variable in VariablesValues)
            {
                // A null last-sent value never matches, so unsent variables are always reported.
                if (!variable.Key.StringValue.Equals(variable.Value))
                    values.Add(new KeyValuePair<string, string>(variable.Key.Name, variable.Key.StringValue));
            }
            return values;
        }

        internal void SendValues(HashSet<KeyValuePair<string,string>> values)
        {
            foreach (var value in values)
            {
                // Each name must be a key of Variables, as the dictionary indexer throws
                // otherwise.
                VariablesValues[Variables[value.Key]] = value.Value;
            }

            foreach (var observer in observers)
            {
                observer.OnNext(values);
            }
        }

        public IDisposable Subscribe(IObserver<object> observer)
        {
            if (!observers.Contains(observer))
            {
                observers.Add(observer);
            }
            return new Unsubscriber<object>(observers, observer);
        }
    }
}
