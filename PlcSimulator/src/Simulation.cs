/*
 * Builds the simulator window around a copy of the given variables, keyed by their alternative
 * names, and runs a Structured Text program against them. CheckProgram parses the code and binds
 * it to Variables, and CompileProgram checks again and compiles each equation. StartPlc wires
 * UpdateVariables to this window and to a ProgramExecution, links that execution both ways with a
 * Clock, and runs the clock on a background thread. The clock's answers come back through
 * ClkEvent, which reads the starting and stopping flags to finish a start or a stop; a null clock
 * means no PLC is running. Values reach the table through OnNext and come back from it through
 * Force, both finding rows by the name in column 0.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using LanguageClass;
using ModbusTCPIP;
using Type;

namespace PlcSimulator
{
    /// <summary>
    /// The simulator window: checks and compiles a Structured Text program, runs it as a PLC
    /// through the clock, exchanges its I/O with Factory I/O (directly or as a Modbus TCP/IP
    /// server) and shows its variables, whose values can be forced.
    /// </summary>
    public class Simulation : Form, IObserver<object>
    {
        /// <summary>
        /// The Modbus server's address, port and slave number: the ModbusAddress, ModbusPort and
        /// ModbusSlaveId settings of the program's configuration.
        /// </summary>
        internal string ModbusAddress = ConfigurationManager.AppSettings["ModbusAddress"];
        /// <summary>
        /// A missing setting gives port 0, while a value that isn't a whole number from 0 to 65535
        /// makes Convert throw while the window is being built.
        /// </summary>
        internal ushort ModbusPort = Convert.ToUInt16(ConfigurationManager.AppSettings["ModbusPort"] ?? "0");
        /// <summary>
        /// Same rule as the port, with the byte range 0 to 255.
        /// </summary>
        internal byte ModbusSlaveId = Convert.ToByte(ConfigurationManager.AppSettings["ModbusSlaveId"] ?? "0");

        /// <summary>
        /// One entry per alternative name; the constructor writes through the indexer, so a later
        /// variable with the same name replaces an earlier one.
        /// </summary>
        internal readonly Dictionary<string, Variable> Variables = new Dictionary<string, Variable>();
        /// <summary>
        /// Null until a check succeeds, and cleared at the start of every check.
        /// </summary>
        private List<Equation> equations;
        /// <summary>
        /// compiled holds only from a successful compile until the next check or start; starting
        /// and stopping tell ClkEvent which transition the clock's answer completes.
        /// </summary>
        private bool compiled, starting, stopping;
        /// <summary>
        /// Non-null from StartPlc until the stop has been answered in ClkEvent, so it guards
        /// against a second start and against a stop with nothing running.
        /// </summary>
        private Clock clock;
        private UpdateVariables update;
        /// <summary>
        /// Set only while running with the Modbus connection.
        /// </summary>
        private ModbusServer server;

        private readonly Label lblCode = new Label(), lblTime = new Label(), lblConnection = new Label(), lblVariables = new Label();
        internal readonly TextBox Code = new TextBox();
        private readonly Button btnCheck = new Button(), btnCompile = new Button();
        internal readonly CheckBox Connect = new CheckBox();
        internal readonly NumericUpDown Time = new NumericUpDown();
        internal readonly ComboBox ConnectionType = new ComboBox();
        internal readonly DataGridView Table = new DataGridView();
        internal readonly ListBox Messages = new ListBox();

        public Simulation(string program, ICollection<Type.Variable> variables)
        {
            foreach (Type.Variable variable in variables)
            {
                // The program names its variables by their alternative names.
                Variable simulated = variable.IO == IOEnum.Initial
                    ? new InitVariable(variable.AlternativeName, false)
                    : new Variable(variable.AlternativeName, variable.Type, variable.IO, false);
                simulated.IOPort = variable.IOPort;
                Variables[simulated.Name] = simulated;
            }

            ClientSize = new Size(980, 640);
            Code.Multiline = true;
            Code.ScrollBars = ScrollBars.Both;
            Code.WordWrap = false;
            // Collapsing CRLF to LF first and then expanding every LF gives CRLF throughout, which
            // the multiline TextBox needs to break lines; expanding alone would turn an existing
            // CRLF into CR CR LF.
            Code.Text = program.Replace("\r\n", "\n").Replace("\n", "\r\n");
            Time.Minimum = 1;
            // The upper bound keeps the period within the ushort cast made when the clock is
            // created.
            Time.Maximum = ushort.MaxValue;
            Time.Value = 100;
            ConnectionType.DropDownStyle = ComboBoxStyle.DropDownList;
            // Three placeholders that SetTexts fills; their order must match Connection, since
            // StartPlc casts SelectedIndex to it (0 Disconnected, 1 Direct, 2 Modbus).
            ConnectionType.Items.AddRange(new object[] { "", "", "" });
            ConnectionType.SelectedIndex = 0;
            Connect.Appearance = Appearance.Button;
            Connect.TextAlign = ContentAlignment.MiddleCenter;

            Place(lblCode, 10, 10, 440, 20);
            Place(Code, 10, 30, 440, 430);
            Place(btnCheck, 10, 470, 140, 30);
            Place(btnCompile, 160, 470, 140, 30);
            Place(lblConnection, 470, 10, 160, 20);
            Place(ConnectionType, 630, 8, 200, 24);
            Place(lblTime, 470, 40, 160, 20);
            Place(Time, 630, 38, 100, 24);
            Place(Connect, 840, 8, 130, 54);
            Place(lblVariables, 470, 70, 300, 20);
            Place(Table, 470, 90, 500, 410);
            Place(Messages, 10, 510, 960, 120);

            Table.AllowUserToAddRows = false;
            Table.AllowUserToDeleteRows = false;
            Table.RowHeadersVisible = false;
            // Columns 0 to 4 are name, port, IO, type and value; only column 4 can be edited, and
            // column 5 holds the forcing tick.
            for (int i = 0; i < 5; i++) Table.Columns.Add(new DataGridViewTextBoxColumn { ReadOnly = i != 4, Width = i == 0 ? 130 : 80 });
            Table.Columns.Add(new DataGridViewCheckBoxColumn { Width = 60 });
            // A negative port shows as blank; the IO and type cells stay empty until SetTexts
            // writes them.
            foreach (Variable variable in Variables.Values)
                Table.Rows.Add(variable.Name, variable.IOPort >= 0 ? variable.IOPort.ToString() : "", "", "", variable.StringValue, variable.Forcing);

            btnCheck.Click += (sender, e) => CheckProgram();
            btnCompile.Click += (sender, e) => CompileProgram();
            Connect.CheckedChanged += (sender, e) => { if (Connect.Checked) StartPlc(); else StopPlc(); };
            // Forcing is applied as soon as the tick box changes, but a typed value only once
            // editing ends, so half-typed text never reaches the variable.
            Table.CellValueChanged += (sender, e) => { if (e.ColumnIndex == 5) Force(e.RowIndex); };
            Table.CellEndEdit += (sender, e) => { if (e.ColumnIndex == 4) Force(e.RowIndex); };
            // Committing each dirty cell makes a tick box click raise CellValueChanged at once
            // rather than when the cell loses focus; for the value column that event is ignored.
            Table.CurrentCellDirtyStateChanged += (sender, e) => Table.CommitEdit(DataGridViewDataErrorContexts.Commit);
            // Unticking runs StopPlc through CheckedChanged, so a running clock is told to stop
            // when the window closes.
            FormClosing += (sender, e) => { if (Connect.Checked) Connect.Checked = false; };
            // Runs after the rows exist because it fills their IO and type cells.
            SetTexts();
        }

        private void Place(Control control, int x, int y, int width, int height)
        {
            control.SetBounds(x, y, width, height);
            Controls.Add(control);
        }

        /// <summary>
        /// Writes every text in the current language.
        /// </summary>
        public void SetTexts()
        {
            Language language = Language.CurrentLanguage;
            Text = language.ToString(TextEnum.SimWName);
            lblCode.Text = language.ToString(TextEnum.SimWCode);
            btnCheck.Text = language.ToString(TextEnum.SimWCheck);
            btnCompile.Text = language.ToString(TextEnum.SimWCompile);
            Connect.Text = language.ToString(TextEnum.SimWConnect);
            lblTime.Text = language.ToString(TextEnum.SimWTime);
            lblConnection.Text = language.ToString(TextEnum.SimWTypeConnection);
            lblVariables.Text = language.ToString(TextEnum.SimWVariables);
            // The order must match the placeholder items and the Connection values.
            TextEnum[] connections = { TextEnum.SimWDisconnected, TextEnum.SimWDirect, TextEnum.SimWModbus };
            for (int i = 0; i < connections.Length; i++) ConnectionType.Items[i] = language.ToString(connections[i]);
            TextEnum[] columns = { TextEnum.SimWVariable, TextEnum.SimWPort, TextEnum.SimWIO, TextEnum.SimWType, TextEnum.SimWValue, TextEnum.SimWForcing };
            for (int i = 0; i < columns.Length; i++) Table.Columns[i].HeaderText = language.ToString(columns[i]);
            Dictionary<IOEnum, TextEnum> io = new Dictionary<IOEnum, TextEnum>
            {
                { IOEnum.Input, TextEnum.Input }, { IOEnum.Output, TextEnum.Output }, { IOEnum.Memory, TextEnum.Memory }, { IOEnum.Initial, TextEnum.Initial }
            };
            foreach (DataGridViewRow row in Table.Rows)
            {
                // Every row was added from Variables, so the name in column 0 always finds its
                // entry.
                Variable variable = Variables[(string)row.Cells[0].Value];
                // An IO value missing from the map is shown by its enum name.
                row.Cells[2].Value = io.ContainsKey(variable.IO) ? language.ToString(io[variable.IO]) : variable.IO.ToString();
                row.Cells[3].Value = TypeEnumProcessing.toString(variable.Type);
            }
        }

        private void Message(string text)
        {
            // Messages also come from ClkEvent and from the Modbus server's connect events, so the
            // list is only changed through Post.
            Post(() =>
            {
                Messages.Items.Add(text);
                Messages.TopIndex = Messages.Items.Count - 1;
            });
        }

        /// <summary>
        /// Runs on the window's thread once it has one.
        /// </summary>
        private void Post(System.Action action)
        {
            // Without a handle there is no window thread to marshal to yet, so the action runs
            // directly, as it also does when already on that thread.
            if (IsHandleCreated && InvokeRequired) BeginInvoke(action);
            else action();
        }

        /// <summary>
        /// Parses the code, binds its names to the variables and checks every statement; each
        /// error found is shown.
        /// </summary>
        internal bool CheckProgram()
        {
            Message(Language.CurrentLanguage.ToString(TextEnum.SimWCheckPrg));
            // Clearing first means a failed check leaves no equations and forces a fresh compile
            // before the next start.
            equations = null;
            compiled = false;
            try
            {
                // Parsing, binding names to Variables and ordering the equations run in this
                // order, and any of the steps may throw.
                equations = Equation.SetSequence(Equation.SetReferences(Variables, Equation.Parse(Code.Text)));
                Message(Language.CurrentLanguage.ToString(TextEnum.SimWCheckPrgOK));
                return true;
            }
            catch (SimErrorEquationException e)
            {
                // This exception can carry several errors joined by newlines; each is listed on
                // its own line, and empty pieces, such as after a trailing newline, are skipped.
                foreach (string error in e.Message.Split('\n'))
                    if (error != "") Message(error);
            }
            catch (Exception e)
            {
                Message(e.Message);
            }
            return false;
        }

        /// <summary>
        /// Checks the code again and builds its operators.
        /// </summary>
        internal bool CompileProgram()
        {
            // Compiling always checks again, so the operators come from the code as it stands now.
            if (!CheckProgram()) return false;
            Message(Language.CurrentLanguage.ToString(TextEnum.SimWCompilePrg));
            try
            {
                // If one equation throws, compiled stays false and StartPlc will check and compile
                // again.
                foreach (Equation equation in equations) equation.Compile();
                compiled = true;
                Message(Language.CurrentLanguage.ToString(TextEnum.SimWCompilePrgOK));
            }
            catch (Exception e)
            {
                Message(e is SimErrorEquationException error ? error.Message : e.Message);
            }
            return compiled;
        }

        /// <summary>
        /// Opens the connection chosen and starts the clock, the program and the refresh of the
        /// variables; the program runs once every program part has answered the clock.
        /// </summary>
        internal void StartPlc()
        {
            // A start while running or while still stopping is ignored.
            if (clock != null) return;
            // A compile left by CompileProgram is reused, otherwise the code is compiled here; on
            // failure, unticking Connect calls StopPlc, which returns at once because the clock is
            // still null.
            if (!compiled && !CompileProgram())
            {
                Connect.Checked = false;
                return;
            }
            // The operators now run: another start compiles the code again.
            compiled = false;
            Variable.Connection = (Connection)ConnectionType.SelectedIndex;
            if (Variable.Connection == Connection.Modbus)
            {
                try
                {
                    // A new Gateway is made for each start and is the memory that both the server
                    // and the variables use.
                    Variable.Gateway = new Gateway();
                    server = new ModbusServer(ModbusAddress, ModbusPort, ModbusSlaveId, Variable.Gateway);
                    server.ClientConnected += (sender, e) => Message(Language.CurrentLanguage.ToString(TextEnum.SimConectedClient) + " " + e.EndPoint);
                    server.ClientDisconnected += (sender, e) => Message(Language.CurrentLanguage.ToString(TextEnum.SimDisconectedClient) + " " + e.EndPoint);
                    server.StartServer();
                }
                catch (Exception e)
                {
                    Message(e.Message);
                    server = null;
                    Connect.Checked = false;
                    return;
                }
            }
            // Input and output variables without a port are only reported and the start goes on;
            // InitVariable is left out of the check.
            if (Variable.Connection != Connection.Disconnected)
                foreach (Variable variable in Variables.Values)
                    if ((variable.IO == IOEnum.Input || variable.IO == IOEnum.Output) && variable.IOPort < 0 && !(variable is InitVariable))
                        Message(Language.CurrentLanguage.ToString(TextEnum.SimErrPort_VarName, variable.Name));

            // Initial variables are reset so each run starts from the same state.
            foreach (Variable variable in Variables.Values)
                (variable as InitVariable)?.Reset();
            // The window subscribes before the program, and the clock and the program observe each
            // other, so each tick reaches the program and its answer reaches the clock.
            update = new UpdateVariables();
            update.SetVariables(Variables);
            update.Subscribe(this);
            ProgramExecution program = new ProgramExecution(update, Variables, equations);
            update.Subscribe(program);
            clock = new Clock(this, (ushort)Time.Value);
            clock.Subscribe(program);
            program.Subscribe(clock);

            // The settings the run depends on stay locked until the stop completes in ClkEvent.
            btnCheck.Enabled = btnCompile.Enabled = Time.Enabled = ConnectionType.Enabled = false;
            // Set before the thread starts so the first ClkEvent takes the start branch.
            starting = true;
            // A background thread does not keep the process alive once the window is gone.
            new Thread(clock.Run) { IsBackground = true }.Start();
        }

        internal void StopPlc()
        {
            if (clock == null) return;
            // Set before SetStop so the answer that follows takes the stop branch of ClkEvent.
            stopping = true;
            clock.SetStop();
        }

        /// <summary>
        /// Every program part has answered the clock: after the start, the PLC runs; after the
        /// stop, the window is free again.
        /// </summary>
        internal void ClkEvent()
        {
            if (starting)
            {
                starting = false;
                // Unpausing the clock here, after the first answer, lets the program cycles begin.
                clock.SetPause(false);
                Message(Language.CurrentLanguage.ToString(TextEnum.SimWStartPLC));
            }
            else if (stopping)
            {
                stopping = false;
                // Clearing the clock lets StartPlc run again; the server and the shared Connection
                // are reset along with it.
                clock = null;
                server?.CloseServer();
                server = null;
                Variable.Connection = Connection.Disconnected;
                Message(Language.CurrentLanguage.ToString(TextEnum.SimWStopPLC));
                // The controls are enabled again through Post, since ClkEvent may be reached from
                // outside the window thread.
                Post(() => btnCheck.Enabled = btnCompile.Enabled = Time.Enabled = ConnectionType.Enabled = true);
            }
        }

        /// <summary>
        /// A value typed in the table is written to its variable, which keeps it while Forcing is
        /// ticked.
        /// </summary>
        private void Force(int row)
        {
            // A row index of -1, the header, is ignored.
            if (row < 0) return;
            Variable variable = Variables[(string)Table.Rows[row].Cells[0].Value];
            // The value is written with forcing off, and forcing is then taken from column 5; a
            // tick box that was never clicked holds no bool and counts as unticked.
            variable.Forcing = false;
            variable.Value = Table.Rows[row].Cells[4].Value;
            variable.Forcing = Table.Rows[row].Cells[5].Value is bool forcing && forcing;
            // While stopped there is no UpdateVariables, so the write only changes the variable.
            update?.ManualUpdate(variable.Name);
        }

        /// <summary>
        /// The changed values that UpdateVariables sends each cycle.
        /// </summary>
        public void OnNext(object value)
        {
            // The set is copied on the caller's thread so the posted update works on a snapshot
            // rather than on a set the sender may change.
            HashSet<KeyValuePair<string, string>> values = new HashSet<KeyValuePair<string, string>>((HashSet<KeyValuePair<string, string>>)value);
            Post(() =>
            {
                foreach (DataGridViewRow row in Table.Rows)
                    foreach (KeyValuePair<string, string> changed in values)
                        if (changed.Key == (string)row.Cells[0].Value && !row.Cells[4].IsInEditMode)
                            row.Cells[4].Value = changed.Value;
            });
        }

        /// <summary>
        /// Errors and completion from UpdateVariables are ignored.
        /// </summary>
        public void OnError(Exception error)
        { }

        public void OnCompleted()
        { }
    }
}
