using System;
using System.Collections.Generic;
using ModbusTCPIP;
using Type;

namespace PlcSimulator
{
    /// <summary>
    /// Where the I/O variables that have a port are exchanged each cycle.
    /// </summary>
    internal enum Connection
    {
        Disconnected,
        Direct,
        Modbus
    }

    /// <summary>
    /// A variable of the simulated PLC. The Output operators of the program write to it, and it
    /// hands every new value to the Input operators that read it: a bool, a double for the
    /// numeric types, and also a ushort for a time, which a timer's PT reads.
    /// </summary>
    class Variable : Type.Variable, IObserver<object>, IObservable<object>
    {
        /// <summary>
        /// The connection in use, and with Modbus the server's memory.
        /// </summary>
        internal static Connection Connection;
        internal static Gateway Gateway;

        private readonly HashSet<IObserver<object>> observers = new HashSet<IObserver<object>>();

        public Variable(string name, TypeEnum type, IOEnum io, bool forcing) : base(name, type, io)
        {
            Forcing = forcing;
        }

        /// <summary>
        /// Every write reaches the readers at once, so a later equation of the same cycle sees it.
        /// </summary>
        public new object Value
        {
            get { return base.Value; }
            set
            {
                base.Value = value;
                foreach (IObserver<object> observer in observers) Send(observer);
            }
        }

        private void Send(IObserver<object> observer)
        {
            if (Type == TypeEnum.TypeBool)
            {
                observer.OnNext((bool)base.Value);
                return;
            }
            observer.OnNext(Convert.ToDouble(base.Value));
            if (Type == TypeEnum.TypeTime) observer.OnNext((ushort)base.Value);
        }

        /// <summary>
        /// Reads an input that has a port from the connection in use. Modbus names its tables
        /// after the master: the PLC's inputs are the coils and holding registers it writes.
        /// </summary>
        internal void UpdateInput()
        {
            if (IO != IOEnum.Input || IOPort < 0) return;
            if (Connection == Connection.Direct)
                Value = EngineIO.MemoryMap.Instance.Get(EngineIO.MemoryType.Input, Type == TypeEnum.TypeBool, IOPort);
            else if (Connection == Connection.Modbus)
                Value = Gateway.GetValue(IOEnum.Output, Type, (ushort)IOPort);
        }

        /// <summary>
        /// Writes an output that has a port to the connection in use; with Modbus, to the discrete
        /// inputs and input registers that the master reads.
        /// </summary>
        internal void UpdateOutput()
        {
            if (IO != IOEnum.Output || IOPort < 0) return;
            object value = Type == TypeEnum.TypeBool ? base.Value : unchecked((ushort)Convert.ToInt64(base.Value));
            if (Connection == Connection.Direct)
                EngineIO.MemoryMap.Instance.Set(EngineIO.MemoryType.Output, Type == TypeEnum.TypeBool, IOPort, value);
            else if (Connection == Connection.Modbus)
                Gateway.SetValue(IOEnum.Input, Type, (ushort)IOPort, value);
        }

        /// <summary>
        /// An Output operator sends the pair (itself, value).
        /// </summary>
        public void OnNext(object value)
        {
            if (value is KeyValuePair<Output<bool>, bool> boolean) Value = boolean.Value;
            else if (value is KeyValuePair<Output<double>, double> number) Value = number.Value;
            else if (value is KeyValuePair<Output<ushort>, ushort> time) Value = time.Value;
        }

        public void OnError(Exception error)
        { }

        public void OnCompleted()
        { }

        /// <summary>
        /// A new reader gets the current value at once.
        /// </summary>
        public IDisposable Subscribe(IObserver<object> observer)
        {
            observers.Add(observer);
            Send(observer);
            return new Unsubscriber<object>(observers, observer);
        }
    }

    /// <summary>
    /// Removes an observer from the set it was added to; without a set there is nothing to remove.
    /// </summary>
    class Unsubscriber<T> : IDisposable
    {
        private readonly HashSet<IObserver<T>> observers;
        private readonly IObserver<T> observer;

        internal Unsubscriber(IObserver<T> observer)
        {
            this.observer = observer;
        }

        internal Unsubscriber(HashSet<IObserver<T>> observers, IObserver<T> observer)
        {
            this.observers = observers;
            this.observer = observer;
        }

        public void Dispose()
        {
            observers?.Remove(observer);
        }
    }
}
