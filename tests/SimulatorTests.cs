/*
 * Tests for the Simulation form. ChartSimulation turns a chart file into a program and a variable
 * list that uses the Factory I/O tags. The chart program then runs under a 20 cycle setting,
 * either through MemoryMap in direct mode or as a Modbus TCP server driven over a raw socket.
 * Other tests build short programs, compile them through the Equation steps Parse, SetReferences,
 * SetSequence and Compile, and call Update by hand one cycle at a time. WaitFor polls on the test
 * thread and pumps window messages, so the form keeps working while a test waits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using EngineIO;
using FIOReader;
using LanguageClass;
using PlcSimulator;
using SFCtoST;
using Xunit;

public class SimulatorTests
{
    public SimulatorTests()
    {
        // xUnit makes a new instance for each test, so every test runs in English. The asserts
        // compare log items against English message text.
        Language.CurrentLanguage = new English();
    }

    /// <summary>
    /// The chart's program and variables, as the SFCtoST classes give them, with the ports of the
    /// Factory I/O tags of the same name.
    /// </summary>
    private static Simulation ChartSimulation()
    {
        XMLReading reading = new XMLReading();
        reading.Read("data/chart.xml", true);
        GetVariable getVariable = new GetVariable();
        getVariable.Get(reading);
        string program = St.ToText(new St(reading).Traduit(true));
        Dictionary<string, Type.Variable> tags = new Reader("data/fio.xml").Variables;
        // The chart's own variable is replaced by the Factory I/O tag of the same key, so it
        // carries that tag's port. Names with no tag keep the chart's variable.
        List<Type.Variable> variables = getVariable.GetVariables().Select(v => tags.ContainsKey(v.Key) ? tags[v.Key] : v.Value).ToList();
        Simulation simulation = new Simulation(program, variables);
        // Reading Handle creates the form's window handle without showing the form. The assert
        // checks that a handle was made.
        Assert.NotEqual(IntPtr.Zero, simulation.Handle);
        return simulation;
    }

    private static void WaitFor(Func<bool> condition)
    {
        // A wait may take at most 10 seconds. The deadline is checked before each retry, and a
        // miss fails the test with "timed out".
        DateTime end = DateTime.Now.AddSeconds(10);
        while (!condition())
        {
            Assert.True(DateTime.Now < end, "timed out");
            // The test thread created the form, so queued window messages are handled only here,
            // between polls.
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    private static bool Shown(Simulation simulation, TextEnum text)
    {
        // The log item must equal the whole message. The connect and disconnect checks below match
        // only the start of an item, because more text can follow there.
        return simulation.Messages.Items.Contains(Language.CurrentLanguage.ToString(text));
    }

    private static object Value(Simulation simulation, string name)
    {
        return simulation.Variables[name].Value;
    }

    [Fact]
    public void ChartProgramRunsThroughTheClockInDirectMode()
    {
        using (Simulation simulation = ChartSimulation())
        {
            Assert.True(simulation.CompileProgram());
            simulation.Time.Value = 20;
            // Index 1 is direct mode, where inputs and outputs go through MemoryMap.Instance. The
            // Modbus test uses index 2.
            simulation.ConnectionType.SelectedIndex = 1;
            // Input bit 0 (start) is cleared before connecting, so the chart waits in step X1.
            MemoryMap.Instance.Set(MemoryType.Input, true, 0, false);
            MemoryMap.Instance.Update();
            simulation.Connect.Checked = true;
            WaitFor(() => Shown(simulation, TextEnum.SimWStartPLC));
            // Step X1 is active and init is false, so the chart has left its first cycle. Lamp
            // then shows on output bit 16.
            WaitFor(() => (bool)Value(simulation, "X1") && !(bool)Value(simulation, "init"));
            WaitFor(() => Equals(true, MemoryMap.Instance.Get(MemoryType.Output, true, 16)));

            // Raising start moves the chart from X1 to X2. Lamp, at output bit 16, goes false, and
            // Count goes from 0 to 1.
            MemoryMap.Instance.Set(MemoryType.Input, true, 0, true);
            WaitFor(() => (bool)Value(simulation, "X2"));
            WaitFor(() => Equals(false, MemoryMap.Instance.Get(MemoryType.Output, true, 16)));
            Assert.False((bool)Value(simulation, "X1"));
            // Count is an INT, so its value is boxed as a short. An int 1 would not be equal.
            Assert.Equal((short)1, Value(simulation, "Count"));
            // In the table, column 0 holds the name and column 4 the value as text.
            WaitFor(() => simulation.Table.Rows.Cast<DataGridViewRow>().Any(r => (string)r.Cells[0].Value == "X2" && (string)r.Cells[4].Value == "True"));

            DataGridViewRow lamp = simulation.Table.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells[0].Value == "Lamp");
            // Lamp's value is typed as "True" and its column 5 box is checked. Lamp then stays
            // true and output 16 rises again, even while X2 is active.
            lamp.Cells[4].Value = "True";
            lamp.Cells[5].Value = true;
            Thread.Sleep(100);
            Assert.Equal(true, Value(simulation, "Lamp"));
            WaitFor(() => Equals(true, MemoryMap.Instance.Get(MemoryType.Output, true, 16)));

            // Unchecking Connect stops the PLC, and the form logs the stop message.
            simulation.Connect.Checked = false;
            WaitFor(() => Shown(simulation, TextEnum.SimWStopPLC));
        }
    }

    /// <summary>
    /// Each request gets a 7-byte MBAP header: transaction 1, protocol 0, a length equal to the PDU
    /// plus one for the unit id, and unit id 1. For example, a 5-byte PDU gives length 6. The reply
    /// comes back with its header removed. The buffer holds 260 bytes, the largest Modbus TCP
    /// frame, and one Read is expected to get the whole reply.
    /// </summary>
    private static byte[] Request(NetworkStream stream, params byte[] pdu)
    {
        // The length field is a single byte. The largest PDU below, 252 bytes, gives length 253
        // and a 259-byte frame.
        byte[] frame = new byte[] { 0, 1, 0, 0, 0, (byte)(pdu.Length + 1), 1 }.Concat(pdu).ToArray();
        stream.Write(frame, 0, frame.Length);
        byte[] answer = new byte[260];
        WaitFor(() => stream.DataAvailable);
        int read = stream.Read(answer, 0, answer.Length);
        return answer.Skip(7).Take(read - 7).ToArray();
    }

    [Fact]
    public void ModbusMasterWritesInputsAndReadsOutputs()
    {
        // Port 0 makes the OS pick a free loopback port. The listener is stopped so the simulation
        // can bind that port.
        TcpListener free = new TcpListener(System.Net.IPAddress.Loopback, 0);
        free.Start();
        ushort port = (ushort)((System.Net.IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        using (Simulation simulation = ChartSimulation())
        {
            simulation.ModbusAddress = "127.0.0.1";
            simulation.ModbusPort = port;
            simulation.ModbusSlaveId = 1;
            simulation.Time.Value = 20;
            // Index 2 makes the simulation a Modbus TCP server at the address, port and slave id
            // set above.
            simulation.ConnectionType.SelectedIndex = 2;
            simulation.Connect.Checked = true;
            WaitFor(() => Shown(simulation, TextEnum.SimWStartPLC));
            using (TcpClient client = new TcpClient("127.0.0.1", port))
            {
                NetworkStream stream = client.GetStream();
                WaitFor(() => simulation.Messages.Items.Cast<string>().Any(m => m.StartsWith(Language.CurrentLanguage.ToString(TextEnum.SimConectedClient))));
                // Function 0x02 reads 2 discrete inputs from 16. The reply 1, 0b01 means one data
                // byte, with Lamp (16) on and 17 off. The test waits because the first cycles may
                // not have set Lamp yet.
                WaitFor(() => Request(stream, 0x02, 0, 16, 0, 2).SequenceEqual(new byte[] { 0x02, 1, 0b01 }));

                // Coil 0 is the input start, holding register 1 the input Level; discrete input 16 is the
                // output Lamp, input register 5 the output Count.
                Assert.Equal(new byte[] { 0x06, 0, 1, 0, 9 }, Request(stream, 0x06, 0, 1, 0, 9));
                // Function 0x06 writes 9 to holding register 1 and echoes the request, so Level
                // becomes 9 in the next cycles.
                WaitFor(() => Equals((short)9, Value(simulation, "Level")));
                // Function 0x0F writes 2 coils from 0, one data byte 0b01: start goes true and
                // coil 1 goes false. The reply echoes the address and count, and the chart then
                // reaches X2.
                Assert.Equal(new byte[] { 0x0F, 0, 0, 0, 2 }, Request(stream, 0x0F, 0, 0, 0, 2, 1, 0b01));
                WaitFor(() => (bool)Value(simulation, "X2"));
                // In X2, Lamp is off, so both bits read 0.
                WaitFor(() => Request(stream, 0x02, 0, 16, 0, 2).SequenceEqual(new byte[] { 0x02, 1, 0b00 }));
                // Function 0x04 reads input register 5 and gets 2 bytes, 0x0001, which is Count =
                // 1.
                Assert.Equal(new byte[] { 0x04, 2, 0, 1 }, Request(stream, 0x04, 0, 5, 0, 1));
                // The server answers function 0x07 with an exception: the function code plus 0x80
                // (0x87) and code 01.
                Assert.Equal(new byte[] { 0x87, 0x01 }, Request(stream, 0x07));

                // Replies go to the client that asks, also while and after a later client is connected.
                using (new TcpClient("127.0.0.1", port))
                {
                    // A second connection adds a second connect log item. The first client's
                    // request must still be answered on its own stream.
                    WaitFor(() => simulation.Messages.Items.Cast<string>().Count(m => m.StartsWith(Language.CurrentLanguage.ToString(TextEnum.SimConectedClient))) == 2);
                    Assert.Equal(new byte[] { 0x03, 2, 0, 9 }, Request(stream, 0x03, 0, 1, 0, 1));
                }
                // Disposing the second client is logged as a disconnect.
                WaitFor(() => simulation.Messages.Items.Cast<string>().Any(m => m.StartsWith(Language.CurrentLanguage.ToString(TextEnum.SimDisconectedClient))));
                // Read/write multiple registers writes, then reads holding registers.
                Assert.Equal(new byte[] { 0x17, 2, 0, 9 }, Request(stream, 0x17, 0, 1, 0, 1, 0, 3, 0, 1, 2, 0, 7));
                // A frame shorter than its header says gets no answer.
                stream.Write(new byte[] { 0, 1, 0, 0, 0, 6, 1, 0x03, 0, 1, 0 }, 0, 11);
                // The header claims 6 bytes after it, but only 4 follow. After the pause, a normal
                // request must still get its own reply, 9.
                Thread.Sleep(200);
                Assert.Equal(new byte[] { 0x03, 2, 0, 9 }, Request(stream, 0x03, 0, 1, 0, 1));
                // A 259-byte frame, the largest, is read whole: 123 registers are more than one write takes.
                Assert.Equal(new byte[] { 0x90, 0x03 }, Request(stream, new byte[] { 0x10, 0, 1, 0, 123, 246 }.Concat(new byte[246]).ToArray()));
            }
            // The first client is now disposed too, so there are two disconnect items.
            WaitFor(() => simulation.Messages.Items.Cast<string>().Count(m => m.StartsWith(Language.CurrentLanguage.ToString(TextEnum.SimDisconectedClient))) == 2);
            simulation.Connect.Checked = false;
            WaitFor(() => Shown(simulation, TextEnum.SimWStopPLC));
        }
    }

    /// <summary>
    /// Like ChartSimulation, but the program and variables are given directly, with no chart or tag
    /// files.
    /// </summary>
    private static Simulation Program(string code, params Type.Variable[] variables)
    {
        Simulation simulation = new Simulation(code, variables);
        Assert.NotEqual(IntPtr.Zero, simulation.Handle);
        return simulation;
    }

    [Fact]
    public void CheckReportsUnknownNamesMissingThenAndBadArguments()
    {
        Type.Variable a = new Type.Variable("a", Type.TypeEnum.TypeBool, Type.IOEnum.Memory);
        Type.Variable n = new Type.Variable("n", Type.TypeEnum.TypeInt, Type.IOEnum.Memory);
        // Each statement carries one fault for the checker: the unknown b and z, an IF without
        // THEN, a MUL call with an empty argument, and types that do not match the target.
        using (Simulation simulation = Program("a := b;\nIF a n := 1; END_IF;\nn := MUL(n,);\na := n;\nn := TRUE + 1;\nTON_1 (IN := z, PT := t#5ms, Q => a);", a, n))
        {
            // A failed check logs each problem and never logs the success message.
            Assert.False(simulation.CheckProgram());
            string[] messages = simulation.Messages.Items.Cast<string>().ToArray();
            Assert.Contains(messages, m => m.Contains(Language.CurrentLanguage.ToString(TextEnum.ErrUnknown_theTypeUnknown_NameUnknown, new List<string> { "The variable", "b" })));
            Assert.Contains(messages, m => m.Contains(Language.CurrentLanguage.ToString(TextEnum.ErrUnknown_theTypeUnknown_NameUnknown, new List<string> { "The variable", "z" })));
            Assert.Contains(messages, m => m.Contains(Language.CurrentLanguage.ToString(TextEnum.SimErrThen)));
            Assert.Contains(messages, m => m.Contains(Language.CurrentLanguage.ToString(TextEnum.GenSFCErrFormat)));
            Assert.Contains(messages, m => m.Contains("(required type"));
            Assert.DoesNotContain(messages, m => m == Language.CurrentLanguage.ToString(TextEnum.SimWCheckPrgOK));
        }
    }

    /// <summary>
    /// Compiles the code and runs one cycle of it each time the returned action is called.
    /// </summary>
    private static System.Action Compiled(Simulation simulation)
    {
        // The text is parsed, then names are bound to the simulation's variables, and the list
        // from SetSequence is compiled once.
        List<PlcSimulator.Equation> equations = PlcSimulator.Equation.SetSequence(PlcSimulator.Equation.SetReferences(simulation.Variables, PlcSimulator.Equation.Parse(simulation.Code.Text)));
        equations.ForEach(e => e.Compile());
        // Each call runs Update on every equation in list order, which is one PLC cycle. Calls are
        // not timed, so the tests control time with Sleep.
        return () => equations.ForEach(e => e.Update());
    }

    [Fact]
    public void EdgesLastOneCycle()
    {
        using (Simulation simulation = Program("r := RE(a); f := FE(a);",
            new Type.Variable("a", Type.TypeEnum.TypeBool, Type.IOEnum.Input), new Type.Variable("r", Type.TypeEnum.TypeBool, Type.IOEnum.Output), new Type.Variable("f", Type.TypeEnum.TypeBool, Type.IOEnum.Output)))
        {
            System.Action cycle = Compiled(simulation);
            simulation.Variables["a"].Value = true;
            // On the first cycle after a rises, r is true and f is false. One cycle later r is
            // false again, and when a falls only f is true.
            cycle();
            Assert.Equal(new object[] { true, false }, new[] { Value(simulation, "r"), Value(simulation, "f") });
            cycle();
            Assert.Equal(false, Value(simulation, "r"));
            simulation.Variables["a"].Value = false;
            cycle();
            Assert.Equal(new object[] { false, true }, new[] { Value(simulation, "r"), Value(simulation, "f") });
        }
    }

    [Fact]
    public void TimerRisesAfterItsDelayAndFallsWithItsInput()
    {
        using (Simulation simulation = Program("TON_0 (IN := a, PT := t#100ms, Q => q);",
            new Type.Variable("a", Type.TypeEnum.TypeBool, Type.IOEnum.Input), new Type.Variable("q", Type.TypeEnum.TypeBool, Type.IOEnum.Output)))
        {
            // With a 100 ms preset, q is still false on the first cycle. After 300 ms it is true,
            // and it drops as soon as a is false.
            System.Action cycle = Compiled(simulation);
            simulation.Variables["a"].Value = true;
            cycle();
            Assert.Equal(false, Value(simulation, "q"));
            Thread.Sleep(300);
            cycle();
            Assert.Equal(true, Value(simulation, "q"));
            simulation.Variables["a"].Value = false;
            cycle();
            Assert.Equal(false, Value(simulation, "q"));
        }
        // 70 s are more milliseconds than a preset holds, written in the code or typed in the table.
        using (Simulation simulation = Program("TON_0 (IN := a, PT := t#70s, Q => q);",
            new Type.Variable("a", Type.TypeEnum.TypeBool, Type.IOEnum.Input), new Type.Variable("q", Type.TypeEnum.TypeBool, Type.IOEnum.Output),
            new Type.Variable("p", Type.TypeEnum.TypeTime, Type.IOEnum.Memory)))
        {
            // The preset is stored as a ushort in milliseconds, so 70 s, which is 70000 ms,
            // exceeds 65535 and compiling fails with the timer error.
            Assert.False(simulation.CompileProgram());
            Assert.Contains(simulation.Messages.Items.Cast<string>(), m => m.Contains(Language.CurrentLanguage.ToString(TextEnum.SimErrTimer)));
            DataGridViewRow preset = simulation.Table.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells[0].Value == "p");
            // Typing t#5s and checking column 5 stores 5000 ms. Then t#70s is typed and the box
            // unchecked, and p still reads 5000 afterwards.
            preset.Cells[4].Value = "t#5s";
            preset.Cells[5].Value = true;
            preset.Cells[4].Value = "t#70s";
            preset.Cells[5].Value = false;
            Assert.Equal((ushort)5000, Value(simulation, "p"));
        }
    }

    [Fact]
    public void ComparisonsAndArithmetic()
    {
        // Decimal literals take a dot, also where the culture's separator is a comma.
        System.Globalization.CultureInfo culture = Thread.CurrentThread.CurrentCulture;
        // fr-FR uses a comma as its decimal separator, yet the code below must still read 0.5.
        Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("fr-FR");
        // For x = 10, n is 30 - 2.5 = 27.5, so DIV gives 2.5 here. e is 10.5 and m is 11. c is
        // true, since 10 > 4 and 10 <= 10, and d is false. For x = 3, c is false and d is true.
        using (Simulation simulation = Program("n := MUL(x, 3) - DIV(x, 4);\nm := x + 1;\ne := x + 0.5;\nc := (x > 4) AND [x <= 10];\nd := x <> 10;",
            new Type.Variable("x", Type.TypeEnum.TypeInt, Type.IOEnum.Input), new Type.Variable("n", Type.TypeEnum.TypeDouble, Type.IOEnum.Output),
            new Type.Variable("m", Type.TypeEnum.TypeInt, Type.IOEnum.Output), new Type.Variable("c", Type.TypeEnum.TypeBool, Type.IOEnum.Output),
            new Type.Variable("d", Type.TypeEnum.TypeBool, Type.IOEnum.Output), new Type.Variable("e", Type.TypeEnum.TypeDouble, Type.IOEnum.Output)))
        {
            System.Action cycle = Compiled(simulation);
            simulation.Variables["x"].Value = 10;
            cycle();
            Assert.Equal(27.5, Value(simulation, "n"));
            Assert.Equal(10.5, Value(simulation, "e"));
            Assert.Equal(11, Value(simulation, "m"));
            Assert.Equal(true, Value(simulation, "c"));
            Assert.Equal(false, Value(simulation, "d"));
            simulation.Variables["x"].Value = 3;
            cycle();
            Assert.Equal(false, Value(simulation, "c"));
            Assert.Equal(true, Value(simulation, "d"));
        }
        // The test thread's culture is restored so later tests run with the culture they started
        // with.
        Thread.CurrentThread.CurrentCulture = culture;
    }
}
