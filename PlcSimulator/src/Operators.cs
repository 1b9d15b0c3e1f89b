/*
 * Builds and evaluates the dataflow graph of a simulated PLC program. OperatorEnumProcessing
 * converts operator codes to and from text, and the Operator<T> subclasses compute boolean and
 * numeric results. Each node keeps its latest value per input and a set of inputs still awaited
 * this round. When the last awaited input reports, the node calculates and pushes the result to
 * its single Output, so values ripple from Input leaves toward the root. Comparator<T> links two
 * numeric trees to a boolean tree through Output<T> observers and an Input<bool> leaf, and Ton
 * receives its delay through the same observer path.
 */
using System.Collections.Generic;
using System.Linq;
using LanguageClass;

namespace PlcSimulator
{
    /// <summary>
    /// Keeps three lookup tables between Equation.OperatorEnum codes and text, each built the first
    /// time it is needed; a code or string missing from a table makes the Dictionary indexer throw
    /// KeyNotFoundException.
    /// </summary>
    static class OperatorEnumProcessing
    {
        /// <summary>
        /// Maps each code to its program-text symbol, e.g. assignment to ":="; paired delimiters
        /// are stored as one string such as "(, )".
        /// </summary>
        private static Dictionary<Equation.OperatorEnum, string> DSignToString;
        /// <summary>
        /// Maps each code to an identifier-style name; StringToOperator inverts this table, so
        /// every value here must stay distinct or building the reverse table fails in Add.
        /// </summary>
        private static Dictionary<Equation.OperatorEnum, string> DOperatorToString;
        /// <summary>
        /// Reverse of DOperatorToString, filled by StringToOperator; lookups match names exactly,
        /// so "and" resolves but "AND" does not.
        /// </summary>
        private static Dictionary<string, Equation.OperatorEnum> DStringToOperator;
        public static string SignToString(Equation.OperatorEnum oper)
        {
            if (DSignToString == null)
                DSignToString =
                    new Dictionary<Equation.OperatorEnum, string>
                    {
                        { Equation.OperatorEnum.then, "then" },
                        { Equation.OperatorEnum.endLine, ";" },
                        { Equation.OperatorEnum.lineBreak, "\\n" },
                        { Equation.OperatorEnum.assignment, ":=" },
                        //Equality
                        { Equation.OperatorEnum.equal, "=" },
                        { Equation.OperatorEnum.different, "<>" },
                        { Equation.OperatorEnum.lessThan, "<" },
                        { Equation.OperatorEnum.greaterThan, ">" },
                        { Equation.OperatorEnum.lessThanOrEqual, "<=" },
                        { Equation.OperatorEnum.greaterThanOrEqual, ">=" },
                        //Boolean
                        { Equation.OperatorEnum.or, "OR" },
                        { Equation.OperatorEnum.nor, "NOR" },
                        { Equation.OperatorEnum.and, "AND" },
                        { Equation.OperatorEnum.nand, "NAND" },
                        { Equation.OperatorEnum.xor, "XOR" },
                        { Equation.OperatorEnum.xnor, "XNOR" },
                        { Equation.OperatorEnum.not, "NOT" },
                        { Equation.OperatorEnum.re, "RE" },
                        { Equation.OperatorEnum.fe, "FE" },
                        //Math
                        { Equation.OperatorEnum.plus, "+" },
                        { Equation.OperatorEnum.minus, "-" },
                        { Equation.OperatorEnum.mul, "MUL" },
                        { Equation.OperatorEnum.div, "DIV" },
                        //others
                        { Equation.OperatorEnum.commentary, "(*, *)" },
                        { Equation.OperatorEnum.ifFunc, "IF" },
                        { Equation.OperatorEnum.parenthesis, "(, )" },
                        { Equation.OperatorEnum.brackets, "[, ]" },
                        { Equation.OperatorEnum.ton, "TON" },
                        //type
                        { Equation.OperatorEnum.doubleNumber, "DOUBLE" },
                        { Equation.OperatorEnum.intNumber, "INT" },
                        { Equation.OperatorEnum.booleanNumber, "BOOLEAN" },
                        { Equation.OperatorEnum.variable, "VARIABLE" }
                    };
            return DSignToString[oper];
        }

        /// <summary>
        /// Name lookup; ifFunc is named "if" here, so StringToOperator("if") returns ifFunc.
        /// </summary>
        public static string OperatorToString(Equation.OperatorEnum oper)
        {
            if (DOperatorToString == null)
                DOperatorToString =
                    new Dictionary<Equation.OperatorEnum, string>
                    {
                        { Equation.OperatorEnum.then, "then" },
                        { Equation.OperatorEnum.endLine, "endLine" },
                        { Equation.OperatorEnum.lineBreak, "lineBreak" },
                        { Equation.OperatorEnum.assignment, "assignment" },
                        //Equality
                        { Equation.OperatorEnum.equal, "equal" },
                        { Equation.OperatorEnum.different, "different" },
                        { Equation.OperatorEnum.lessThan, "lessThan" },
                        { Equation.OperatorEnum.greaterThan, "greaterThan" },
                        { Equation.OperatorEnum.lessThanOrEqual, "lessThanOrEqual" },
                        { Equation.OperatorEnum.greaterThanOrEqual, "greaterThanOrEqual" },
                        //Boolean
                        { Equation.OperatorEnum.or, "or" },
                        { Equation.OperatorEnum.nor, "nor" },
                        { Equation.OperatorEnum.and, "and" },
                        { Equation.OperatorEnum.nand, "nand" },
                        { Equation.OperatorEnum.xor, "xor" },
                        { Equation.OperatorEnum.xnor, "xnor" },
                        { Equation.OperatorEnum.not, "not" },
                        { Equation.OperatorEnum.re, "re" },
                        { Equation.OperatorEnum.fe, "fe" },
                        //Math
                        { Equation.OperatorEnum.plus, "plus" },
                        { Equation.OperatorEnum.minus, "minus" },
                        { Equation.OperatorEnum.mul, "mul" },
                        { Equation.OperatorEnum.div, "div" },
                        //others
                        { Equation.OperatorEnum.commentary, "commentary" },
                        { Equation.OperatorEnum.ifFunc, "if" },
                        { Equation.OperatorEnum.parenthesis, "parenthesis" },
                        { Equation.OperatorEnum.brackets, "brackets" },
                        { Equation.OperatorEnum.ton, "ton" },
                        //type
                        { Equation.OperatorEnum.doubleNumber, "doubleNumber" },
                        { Equation.OperatorEnum.intNumber, "intNumber" },
                        { Equation.OperatorEnum.booleanNumber, "booleanNumber" },
                        { Equation.OperatorEnum.variable, "variable" }
                    };
            return DOperatorToString[oper];
        }

        public static Equation.OperatorEnum StringToOperator(string oper)
        {
            if (DStringToOperator == null)
            {
                // The reverse table is built from the name table, so the name table is created
                // first; the argument only triggers that and the returned string is discarded.
                if (DOperatorToString == null)
                    OperatorToString(Equation.OperatorEnum.and);
                DStringToOperator = new Dictionary<string, Equation.OperatorEnum>();
                foreach (KeyValuePair<Equation.OperatorEnum, string> item in DOperatorToString)
                    DStringToOperator.Add(item.Value, item.Key);
            }
            return DStringToOperator[oper];
        }
    }

    class Not : Operator<bool>
    {
        internal Not()
        { }

        protected override bool Calculate()
        {
            // Negates the first entry of Inputs; with no input connected, First throws
            // InvalidOperationException.
            return !(from input in Inputs
                     select input).First().Value;
        }
    }

    //*************************

    class Or : Operator<bool>
    {
        internal Or()
        { }

        protected override bool Calculate()
        {
            // Seeded with false, so an Or with no inputs yields false and any true input makes the
            // result true.
            bool result = false;
            foreach (bool input in Inputs.Values)
                result |= input;
            return result;
        }
    }

    class Nor : Operator<bool>
    {
        internal Nor()
        { }

        protected override bool Calculate()
        {
            bool result = false;
            foreach (bool input in Inputs.Values)
                result |= input;
            // Inverts the Or result, so it is true only when every input is false or there are no
            // inputs.
            return !result;
        }
    }

    //*************************

    class And : Operator<bool>
    {
        internal And()
        { }

        protected override bool Calculate()
        {
            // Seeded with true, so an And with no inputs yields true and any false input makes the
            // result false.
            bool result = true;
            foreach (bool input in Inputs.Values)
                result &= input;
            return result;
        }
    }

    class Nand : Operator<bool>
    {
        internal Nand()
        { }

        protected override bool Calculate()
        {
            bool result = true;
            foreach (bool input in Inputs.Values)
                result &= input;
            return (!result);
        }
    }

    //*************************

    class Xor : Operator<bool>
    {
        internal Xor()
        { }

        protected override bool Calculate()
        {
            bool result = false;
            // Chaining ^ gives parity: the result is true when an odd number of inputs are true,
            // e.g. true, true, false gives false.
            foreach (bool input in Inputs.Values)
                result ^= input;
            return result;
        }
    }

    class Xnor : Operator<bool>
    {
        internal Xnor()
        { }

        protected override bool Calculate()
        {
            // Seeding with true inverts the parity: the result is true when an even number of
            // inputs are true, so true, true gives true and true, false gives false.
            bool result = true;
            foreach (bool input in Inputs.Values)
                result ^= input;
            return result;
        }
    }

    //*************************

    class Re : Operator<bool>
    {
        /// <summary>
        /// Input level seen on the previous Calculate, used to detect the false-to-true transition.
        /// </summary>
        private bool previousState;

        internal Re()
        { }

        protected override bool Calculate()
        {
            // True only on the round where the first input turns true: rounds false, true, true,
            // false yield false, true, false, false. previousState is updated on both branches so
            // the next round compares against this one.
            if ((from input in Inputs
                 select input).First().Value && !previousState)
            {
                previousState = (from input in Inputs
                                 select input).First().Value;
                return true;
            }
            else
            {
                previousState = (from input in Inputs
                                 select input).First().Value;
                return false;
            }
        }
    }

    class Fe : Operator<bool>
    {
        private bool previousState;

        internal Fe()
        { }

        protected override bool Calculate()
        {
            // Mirror of Re: true only on the round where the first input drops from true to false,
            // so rounds true, true, false, false yield false, false, true, false.
            if (!(from input in Inputs
                  select input).First().Value && previousState)
            {
                previousState = (from input in Inputs
                                 select input).First().Value;
                return true;
            }
            else
            {
                previousState = (from input in Inputs
                                 select input).First().Value;
                return false;
            }
        }
    }

    /// <summary>
    /// On-delay timer: its result becomes true once the first input has stayed true for Time
    /// milliseconds and returns to false as soon as that input falls.
    /// </summary>
    class Ton : Operator<bool>, System.IObserver<object>
    {
        private bool previousState;
        /// <summary>
        /// Timer output, set to true by TimerCount on a background thread and read by Calculate.
        /// </summary>
        private bool Value;
        /// <summary>
        /// Delay in milliseconds, received through OnNext; as a ushort it is limited to 65535 ms.
        /// </summary>
        private ushort Time;
        private System.Threading.Thread Timer;
        /// <summary>
        /// Links each delay source to the Constant&lt;bool&gt; placeholder added as an extra input,
        /// so Ton's round also waits for the delay to arrive.
        /// </summary>
        private Dictionary<Output<ushort>, Constant<bool>> TimeInput;

        internal Ton()
        { }

        /// <summary>
        /// Receives the KeyValuePair pushed by a delay source Output&lt;ushort&gt; and stores the
        /// delay, then passes this (a non-bool object) to the matching placeholder, which reports
        /// its false value into Ton's round.
        /// </summary>
        public void OnNext(object value)
        {
            Time = ((System.Collections.Generic.KeyValuePair<Output<ushort>, ushort>)value).Value;
            TimeInput[((System.Collections.Generic.KeyValuePair<Output<ushort>, ushort>)value).Key].OnNext(this);
        }

        public void OnError(System.Exception error)
        { }

        public void OnCompleted()
        { }

        /// <summary>
        /// Connects a delay source: the placeholder joins Inputs and the pending set, and
        /// subscribing routes the source's value through OnNext. Calculate reads the first entry of
        /// Inputs as the signal, so the signal input is expected to be added before any delay
        /// source.
        /// </summary>
        internal void AddInput(Output<ushort> input)
        {
            if (TimeInput == null)
                TimeInput = new Dictionary<Output<ushort>, Constant<bool>>();
            Constant<bool> c = new Constant<bool>(false);
            TimeInput.Add(input, c);
            AddInput(c);
            input.Subscribe(this);
        }

        protected override bool Calculate()
        {
            // Rising edge: clear the output and start a fresh thread that sets Value after the
            // delay, so Value stays false on this round.
            if ((from input in Inputs
                 select input).First().Value && !previousState)
            {
                previousState = (from input in Inputs
                                 select input).First().Value;
                Value = false;
                Timer = new System.Threading.Thread(TimerCount);
                Timer.Start();
            }
            if (!(from input in Inputs
                  select input).First().Value && previousState)
            {
                previousState = (from input in Inputs
                                 select input).First().Value;
                // Thread.Abort stops a pending delay and Join waits for it, so a late wake-up cannot
                // set Value after the input has dropped.
                Timer.Abort();
                Timer.Join();
                // The falling edge clears the output at once, even if the delay had already
                // elapsed.
                Value = false;
            }
            previousState = (from input in Inputs
                             select input).First().Value;
            // True only on rounds after the delay has elapsed while the input has stayed true.
            return Value;
        }

        void TimerCount()
        {
            // Time is read when the sleep starts, so a delay received later does not change a
            // count already running.
            System.Threading.Thread.Sleep(Time);
            Value = true;
        }
    }

	/// <summary>
	/// Runs a block of equations while its first input is true; each equation is compiled once here
	/// and updated in list order on every true round. Its own result is always false.
	/// </summary>
	class IF : Operator<bool>
	{
		private readonly List<Equation> Equations;

		internal IF(List<Equation> Equations)
		{
			this.Equations = Equations;
			foreach (Equation equation in this.Equations)
				equation.Compile();
		}

		protected override bool Calculate()
		{
			if ((from input in Inputs
				 select input).First().Value)
				foreach (Equation equation in Equations)
					equation.Update();
			return false;
		}
	}

	//*************************

	class Equal : Comparator<double>
	{
        /// <summary>
        /// Inputs[0] holds the left operand and Inputs[1] the right, in the order given to
        /// AddInputs.
        /// </summary>
        protected override bool Calculate()
		{
			return Inputs[0].Value == Inputs[1].Value;
		}

		public Equal() : base() { }
	}

	class Different : Comparator<double>
	{
		protected override bool Calculate()
		{
			return Inputs[0].Value != Inputs[1].Value;
		}

		public Different() : base() { }
	}

	class LessThan : Comparator<double>
	{
        protected override bool Calculate()
		{
			// E.g. operands 2 and 3 give true, and 3 and 3 give false.
			return Inputs[0].Value < Inputs[1].Value;
		}

		public LessThan() : base() { }
	}

	class GreaterThan : Comparator<double>
	{
        protected override bool Calculate()
		{
			return Inputs[0].Value > Inputs[1].Value;
		}

		public GreaterThan() : base() { }
	}

	class LessThanOrEqual : Comparator<double>
	{
        protected override bool Calculate()
		{
			return Inputs[0].Value <= Inputs[1].Value;
		}

		public LessThanOrEqual() : base() { }
	}

	class GreaterThanOrEqual : Comparator<double>
	{
        protected override bool Calculate()
		{
			return Inputs[0].Value >= Inputs[1].Value;
		}

		public GreaterThanOrEqual() : base() { }
	}

	//*************************

	abstract class Operator<T>
	{
		/// <summary>
		/// Last value received from each input node, keyed by that node; a node appears at most
		/// once because AddInput checks ContainsKey.
		/// </summary>
		protected Dictionary<Operator<T>, T> Inputs;
		/// <summary>
		/// Inputs still awaited in the current round; Calculate runs only when this set becomes
		/// empty.
		/// </summary>
		protected System.Collections.Generic.HashSet<Operator<T>> UpdatedInputs;
		/// <summary>
		/// The single node this one feeds; a later SetOutput replaces it.
		/// </summary>
		protected Operator<T> Output;

		internal Operator()
		{
			Inputs = new Dictionary<Operator<T>, T>();
			UpdatedInputs = new System.Collections.Generic.HashSet<Operator<T>>();
		}

		/// <summary>
		/// AddInput and SetOutput call each other, so a link is recorded on both sides whichever is
		/// called first. E.g. A.SetOutput(B) sets A.Output, B.AddInput(A) adds A and calls
		/// A.SetOutput(B) again, whose B.AddInput(A) now finds A and stops.
		/// </summary>
		internal void AddInput(Operator<T> input)
        {
			if (!Inputs.ContainsKey(input))
			{
				Inputs.Add(input, default(T));
				UpdatedInputs.Add(input);
				input.SetOutput(this);
			}
        }

		internal void SetOutput(Operator<T> output)
        {
			Output = output;
			output.AddInput(this);
        }

		protected abstract T Calculate();

		/// <summary>
		/// Records one input's value for this round; a repeated report from the same input only
		/// overwrites its value. Once every input has reported, the result is computed, pushed to
		/// Output if there is one, and the pending set refilled with all inputs. Root nodes such as
		/// Output&lt;T&gt; and IF do their work inside Calculate.
		/// </summary>
		protected void UpdateInput(Operator<T> oper, T value)
		{
			Inputs[oper] = value;
			UpdatedInputs.Remove(oper);
			if (UpdatedInputs.Count == 0)
			{
				T res = Calculate();
				if (Output != null)
					Output.UpdateInput(this, res);
                UpdatedInputs = new System.Collections.Generic.HashSet<Operator<T>>(Inputs.Keys);
            }
		}
	}

	/// <summary>
	/// Leaf node fed from outside: passing a T to OnNext only stores it, and passing any other
	/// object pushes the stored value into the graph, so setting and firing take two calls.
	/// </summary>
	class Input<T> : Operator<T>, System.IObserver<object>
	{
		protected T Value;

		internal Input() : base()
		{
            // The leaf lists itself as its only input, so UpdateInput(this, Value) completes the
            // round at once and Calculate returns the value just stored.
            Inputs.Add(this, default(T));
		}

		protected override T Calculate()
		{
			return (from input in Inputs
				   select input).First().Value;
		}

		public void OnNext(object value)
		{
			if (value.GetType().Equals(typeof(T)))
			{
				Value = (T)value;
				return;
			}
			UpdateInput(this, Value);
		}

		public void OnError(System.Exception error)
		{ }

		public void OnCompleted()
		{ }
	}

	/// <summary>
	/// Root node that forwards the value it receives to its observers as a KeyValuePair of itself
	/// and the value, letting one observer tell several sources apart.
	/// </summary>
	class Output<T> : Operator<T>, System.IObservable<object>
	{
		readonly System.Collections.Generic.HashSet<System.IObserver<object>> observers;

		internal Output() : base()
		{
			observers = new System.Collections.Generic.HashSet<System.IObserver<object>>();
		}

		void SendValue(T value)
		{
			foreach (var observer in observers)
				observer.OnNext(new System.Collections.Generic.KeyValuePair<Output<T>, T>(this, value));
		}

		protected override T Calculate()
		{
			SendValue((from input in Inputs
					  select input).First().Value);
			// The returned value is only used if this node has itself been given an Output.
			return default(T);
		}

		public System.IDisposable Subscribe(System.IObserver<object> observer)
		{
			if (!observers.Contains(observer))
				observers.Add(observer);
			return new Unsubscriber<object>(observers, observer);
		}
	}

	/// <summary>
	/// Input whose value is set at construction; it still needs a non-T OnNext call to report it,
	/// as Ton does for its delay placeholder.
	/// </summary>
	class Constant<T> : Input<T>
	{
		internal Constant(T Value) : base()
		{
			this.Value = Value;
		}
	}

	//*************************

	abstract class Comparator<T> : System.IObserver<object>
	{
		/// <summary>
		/// Two slots, left operand then right, each pairing an operand's Output&lt;T&gt; node with
		/// the last value it sent through OnNext.
		/// </summary>
		protected List<KeyValuePair<Output<T>, T>> Inputs;
		System.Collections.Generic.HashSet<Output<T>> UpdatedInputs;
		/// <summary>
		/// Boolean leaf that receives the comparison result; it has to be set through AddInputs or
		/// SetOutput before both operands report.
		/// </summary>
		protected Input<bool> Output;

		internal Comparator()
		{
			Inputs = new List<KeyValuePair<Output<T>, T>>();
			UpdatedInputs = new System.Collections.Generic.HashSet<Output<T>>();
		}

		/// <summary>
		/// Creates the two operand Output nodes, subscribes to them, hangs input1 and input2 below
		/// them and marks both pending; returns a new Input&lt;bool&gt; for the caller to place in
		/// a boolean tree.
		/// </summary>
		internal Input<bool> AddInputs(Operator<T> input1, Operator<T> input2)
		{
            Inputs.Add(new KeyValuePair<Output<T>, T>(new Output<T>(), default(T)));
            Inputs.Add(new KeyValuePair<Output<T>, T>(new Output<T>(), default(T)));
            Inputs[0].Key.Subscribe(this);
            Inputs[1].Key.Subscribe(this);
            input1.SetOutput(Inputs[0].Key);
            input2.SetOutput(Inputs[1].Key);
            UpdatedInputs.Add(Inputs[0].Key);
			UpdatedInputs.Add(Inputs[1].Key);
			Output = new Input<bool>();
			return Output;
		}

		/// <summary>
		/// Leaves the operand trees to the caller: returns the two subscribed Output nodes, left
		/// first, and the result leaf must then be given through SetOutput.
		/// </summary>
		internal List<Output<T>> AddInputs()
        {
			List<Output<T>> res = new List<Output<T>>() { new Output<T>(), new Output<T>() };
			res[0].Subscribe(this);
			res[1].Subscribe(this);
			Inputs.Add(new KeyValuePair<Output<T>, T>(res[0], default(T)));
			Inputs.Add(new KeyValuePair<Output<T>, T>(res[1], default(T)));
			UpdatedInputs.Add(res[0]);
			UpdatedInputs.Add(res[1]);
			return res;
		}

		internal void SetOutput(Input<bool> output)
        {
			Output = output;
        }

		protected abstract bool Calculate();

		protected void UpdateInput(Output<T> oper, T value)
		{
			// Matches the sender by reference to slot 0 or 1 and rebuilds the pair, since
			// KeyValuePair is immutable; a sender in neither slot changes nothing.
			if (Inputs[0].Key == oper)
			{
				Inputs[0] = new KeyValuePair<Output<T>, T>(oper, value);
				UpdatedInputs.Remove(oper);
			}
			else
				if (Inputs[1].Key == oper)
			{
				Inputs[1] = new KeyValuePair<Output<T>, T>(oper, value);
				UpdatedInputs.Remove(oper);
			}
			if (UpdatedInputs.Count == 0)
			{
				// Order matters: the first call stores the bool in the Input leaf, the second
				// passes a non-bool object so the leaf pushes that stored value on; swapped, the
				// previous round's result would be sent.
				Output.OnNext(Calculate());
				Output.OnNext(this);
                UpdatedInputs = new System.Collections.Generic.HashSet<Output<T>>() { Inputs[0].Key, Inputs[1].Key };
            }
		}

		public void OnNext(object value)
		{
			// Expects the KeyValuePair<Output<T>, T> sent by Output<T>; any other boxed type makes
			// this cast throw InvalidCastException.
			KeyValuePair<Output<T>, T> o = ((KeyValuePair<Output<T>, T>)value);
			UpdateInput(o.Key, o.Value);
		}

		public void OnError(System.Exception error) { }

		public void OnCompleted() { }
	}

	//*************************

	class Addition : Operator<double>
	{
		internal Addition() : base() {}
		protected override double Calculate()
		{
			// Sums every input, so 2, 3 and 4 give 9; with no inputs the result is 0.
			double result = 0;
			foreach (double input in Inputs.Values)
				result += input;
			return result;
		}
	}
	class Subtraction : Operator<double>
	{
		internal Subtraction () : base()
		{ }

		protected override double Calculate()
		{
			double result = 0;
			foreach (double input in Inputs.Values)
				result -= input;
			return result;
		}
	}

	class Multiplication : Operator<double>
	{
		internal Multiplication () : base()
		{ }

		protected override double Calculate()
		{
			// Product of every input, seeded with 1: inputs 2, 3 and 4 give 24, and no inputs give
			// 1.
			double result = 1;
			foreach (double input in Inputs.Values)
				result *= input;
			return result;
		}
	}
	class Division : Operator<double>
	{
		internal Division() : base()
		{ }

		protected override double Calculate()
		{
			double result = 1;
			foreach (double input in Inputs.Values)
				result /= input;
			return result;
        }
	}
}
