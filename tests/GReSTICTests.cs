/*
 * Drives the main window end to end on sample charts and a Factory I/O tag file, then checks the
 * files it writes, the dialogs it opens and whether it is enabled; FusionTests checks the variable
 * merge, renaming and port-range checks directly. Each GReSTICTests instance gets its own
 * temporary folder and a shown window, and Dispose closes every open form afterward. A Generate
 * call that reaches the coherence check leaves an IncoherenceWindow open, so tests answer it with
 * Answer before reading any output. Language.CurrentLanguage is global, so each class sets it in
 * its constructor before building anything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using GReSTIC;
using LanguageClass;
using Type;
using Xunit;

public class GReSTICTests : IDisposable
{
    /// <summary>
    /// A new GUID under the temp path for each instance, and xUnit builds one instance per test, so
    /// one test never reads another's outputs.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    private readonly MainWindow window;

    /// <summary>
    /// The main window on the test chart and the sample Factory I/O file, every destination
    /// enabled in a folder of its own.
    /// </summary>
    public GReSTICTests()
    {
        // Set before the window is built, since the asserted messages and button captions are
        // looked up in the current language.
        Language.CurrentLanguage = new English();
        Directory.CreateDirectory(folder);
        window = new MainWindow();
        window.Show();
        window.Paths[MainWindow.Field.FIO].Text = "data/fio.xml";
        window.Paths[MainWindow.Field.SFC].Text = "data/chart.xml";
        // The Unity, Codesys, PlcOpen, Text and Json destinations all point into the test folder;
        // the Unity target must keep the .xef extension, as the last test shows by swapping in
        // .txt.
        foreach (var file in new Dictionary<MainWindow.Field, string> { { MainWindow.Field.Unity, "out.xef" }, { MainWindow.Field.Codesys, "codesys.xml" },
            { MainWindow.Field.PlcOpen, "plcopen.xml" }, { MainWindow.Field.Text, "program.txt" }, { MainWindow.Field.Json, "variables.json" } })
            window.Paths[file.Key].Text = Path.Combine(folder, file.Value);
    }

    public void Dispose()
    {
        // Copied with ToList first because disposing a form removes it from Application.OpenForms
        // while the loop walks it; this also closes dialogs that a failing test left open.
        foreach (Form form in Application.OpenForms.Cast<Form>().ToList()) form.Dispose();
    }

    private static T Opened<T>() where T : Form
    {
        // Single throws when no form of that type is open or when several are, so each call also
        // checks that exactly one such dialog appeared.
        return Application.OpenForms.OfType<T>().Single();
    }

    /// <summary>
    /// Answers the incoherence window that the generation opened, and returns what it listed.
    /// </summary>
    private static string[] Answer(bool generate)
    {
        IncoherenceWindow incoherence = Opened<IncoherenceWindow>();
        // Read before clicking, since the click closes the window that holds the list.
        string[] listed = incoherence.Controls.OfType<ListBox>().Single().Items.Cast<string>().ToArray();
        // The button is matched by its caption in the current language: true clicks the generation
        // button, false the cancel one.
        incoherence.Controls.OfType<Button>().Single(b => b.Text == Language.CurrentLanguage.ToString(generate ? TextEnum.MWGeneration : TextEnum.OptWCancel)).PerformClick();
        return listed;
    }

    private string Written(string name)
    {
        return File.ReadAllText(Path.Combine(folder, name));
    }

    [Fact]
    public void GenerationWritesEveryDestination()
    {
        // The incoherence window opens even on the unchanged sample files, so it must be answered
        // before any output exists.
        window.Generate();
        Answer(true);
        // XmlDocument.Load throws on malformed XML, so loading alone checks that the three XML
        // destinations are well formed.
        foreach (string xml in new[] { "out.xef", "codesys.xml", "plcopen.xml" }) new XmlDocument().Load(Path.Combine(folder, xml));
        // The step equation for X2: set by FTX1, kept while neither FT1 nor FT2 is true, and
        // cleared by init.
        Assert.Contains("X2 := (FTX1 OR X2 AND NOT (FT1 OR FT2)) AND NOT init;", Written("program.txt"));
        Assert.Contains("\"Lamp\"", Written("variables.json"));
        Assert.Contains("actuator_16 := Lamp;", Written("out.xef"));
        Assert.Contains(Language.CurrentLanguage.ToString(TextEnum.GenWrited_TypeFile, "Json"), window.Messages.Items.Cast<string>());
        // Answering the dialog enables the main window again.
        Assert.True(window.Enabled);
    }

    [Fact]
    public void IncoherenceListsTheTagTheChartLacksAndCancelStops()
    {
        // Inserts an output tag that the chart never uses into a copy of the sample Factory I/O
        // file, just before the closing root tag.
        File.WriteAllText(Path.Combine(folder, "fio.xml"), File.ReadAllText("data/fio.xml").Replace("</factoryio>", "<tag name=\"Siren\" type=\"Bool\" io=\"Output\" address=\"20\" /></factoryio>"));
        window.Paths[MainWindow.Field.FIO].Text = Path.Combine(folder, "fio.xml");
        window.Generate();
        // The main window stays disabled while the incoherence window waits for an answer.
        Assert.False(window.Enabled);
        Assert.Contains("The file SFC Edit does not contain The variable Siren", Answer(false));
        Assert.False(File.Exists(Path.Combine(folder, "program.txt")));
        // Cancelling leaves no generation object and writes nothing; the second Generate then
        // writes the program once the dialog is accepted.
        Assert.Null(window.Generation);
        window.Generate();
        Answer(true);
        Assert.True(File.Exists(Path.Combine(folder, "program.txt")));
    }

    [Fact]
    public void GenerationWithBessAddsItsCodeAndVariables()
    {
        File.Copy("data/problem.txt", Path.Combine(folder, "problem.txt"));
        // Ticking the box in the Boxes map also ticks the WithBess property, which the next line
        // checks.
        window.Boxes[MainWindow.Field.Bess].Checked = true;
        Assert.True(window.WithBess.Checked);
        window.Paths[MainWindow.Field.Bess].Text = Path.Combine(folder, "problem.txt");
        window.Generate();
        Answer(true);
        // The generated program holds the chart equations together with the lines that come from
        // the problem file.
        Assert.Contains("AUT_T1 := (start AND NOT stop) AND NOT init;", Written("program.txt"));
        Assert.Contains("GT1p := GT1;", Written("program.txt"));
        // GT1p is added with an unknown IO kind, and the solution file is written beside the
        // problem file with a _sol suffix.
        Assert.Equal(IOEnum.Unknown, window.Generation.Variables["GT1p"].IO);
        Assert.True(File.Exists(Path.Combine(folder, "problem_sol.txt")));
    }

    [Fact]
    public void OptionsChangeLanguageSplitAndTriggerFunctions()
    {
        OptionWindow options = new OptionWindow(window);
        options.Show();
        // Index 1 selects French; Save applies it at once to the window title and button captions
        // checked below.
        options.LanguageChoice.SelectedIndex = 1;
        options.SplitGrafcet.Checked = true;
        options.EdgeFunctions.Checked = false;
        options.Save.PerformClick();
        Assert.IsType<French>(Language.CurrentLanguage);
        Assert.Equal(new French().ToString(TextEnum.MWAppName), window.Text);
        Assert.Equal("Parcourir", window.Controls.OfType<GroupBox>().First().Controls.OfType<Button>().First().Text);

        // With edge functions off, the edge on c becomes the helper RE0 with its previous value in
        // RE0p; with SplitGrafcet on, the Unity file gets one section for each chart, G1 and G2.
        window.Generate();
        Answer(true);
        Assert.Contains("RE0 := c;", Written("program.txt"));
        Assert.Contains("RE0p := RE0;", Written("program.txt"));
        XmlDocument unity = new XmlDocument();
        unity.Load(Path.Combine(folder, "out.xef"));
        List<string> sections = unity.GetElementsByTagName("sectionDesc").Cast<XmlElement>().Select(s => s.GetAttribute("name")).ToList();
        Assert.Contains("G1", sections);
        Assert.Contains("G2", sections);

        options = new OptionWindow(window);
        options.Show();
        options.LanguageChoice.SelectedIndex = 0;
        // Cancel discards the pending choice, so French stays the current language.
        options.Cancel.PerformClick();
        Assert.IsType<French>(Language.CurrentLanguage);
    }

    [Fact]
    public void SimulateRunsTheGeneratedProgram()
    {
        window.Generate();
        Answer(true);
        // Simulate relies on a finished generation, so Generate and the accepted dialog come
        // first.
        window.Simulate();
        Assert.True(window.Simulation.CompileProgram());
        Assert.Equal(IOEnum.Input, window.Simulation.Variables["start"].IO);
        // The port of Lamp comes from the Factory I/O file and matches the actuator_16 line
        // checked in the first test.
        Assert.Equal(16, window.Simulation.Variables["Lamp"].IOPort);
    }

    [Fact]
    public void VersionDialogListsWhatIsInstalled()
    {
        using (GReSTIC.Version version = new GReSTIC.Version())
        {
            // Items from every combo box are gathered, so the test does not depend on which box
            // lists which product.
            List<string> items = version.Controls.OfType<ComboBox>().SelectMany(c => c.Items.Cast<string>()).ToList();
            Assert.Contains("Factory I/O : 2.5.2", items);
            Assert.Contains(items, i => i.EndsWith("CODESYS 3.5.17.1"));
        }
        // A machine without the uninstall list still opens the dialog.
        const string path = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
        // The display name and version of each subkey are saved under its name, so the key can be
        // rebuilt after it is deleted.
        Dictionary<string, string[]> entries;
        using (Microsoft.Win32.RegistryKey uninstall = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(path))
            entries = uninstall.GetSubKeyNames().ToDictionary(n => n, n => { using (Microsoft.Win32.RegistryKey entry = uninstall.OpenSubKey(n)) return new[] { (string)entry.GetValue("DisplayName"), (string)entry.GetValue("DisplayVersion") }; });
        // From here the key is gone; the finally block recreates it even when the assertion fails.
        Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(path);
        try
        {
            using (GReSTIC.Version version = new GReSTIC.Version())
                Assert.DoesNotContain("Factory I/O : 2.5.2", version.Controls.OfType<ComboBox>().SelectMany(c => c.Items.Cast<string>()));
        }
        finally
        {
            // Recreates each saved subkey under the same path with its two values.
            foreach (KeyValuePair<string, string[]> entry in entries)
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(path + @"\" + entry.Key))
                {
                    key.SetValue("DisplayName", entry.Value[0]);
                    key.SetValue("DisplayVersion", entry.Value[1]);
                }
        }
    }

    [Fact]
    public void MissingSourceAndWrongKindOpenTheErrorWindow()
    {
        // A missing chart file opens an error window that names the path and keeps the main window
        // disabled until that window is closed.
        window.Paths[MainWindow.Field.SFC].Text = "data/none.xml";
        window.Generate();
        Assert.Contains("data/none.xml", Opened<ErrorWindow>().Controls.OfType<RichTextBox>().Single().Text);
        Assert.False(window.Enabled);
        Opened<ErrorWindow>().Close();
        Assert.True(window.Enabled);

        window.Paths[MainWindow.Field.SFC].Text = "data/chart.xml";
        // A Unity destination without .xef is refused before generation, so Generation stays null.
        window.Paths[MainWindow.Field.Unity].Text = Path.Combine(folder, "out.txt");
        window.Generate();
        Assert.Contains(Language.CurrentLanguage.ToString(TextEnum.MWErrorExt_Ext, ".xef"), Opened<ErrorWindow>().Controls.OfType<RichTextBox>().Single().Text);
        Assert.Null(window.Generation);
    }
}

public class FusionTests
{
    public FusionTests()
    {
        Language.CurrentLanguage = new English();
    }

    /// <summary>
    /// Keys are the variable names; ToDictionary throws on a duplicate name.
    /// </summary>
    private static Dictionary<string, Variable> Variables(params Variable[] variables)
    {
        return variables.ToDictionary(v => v.Name);
    }

    [Fact]
    public void MergeKeepsTheFactoryIOTagsAndWarnsOfEachSideAlone()
    {
        Variable chartStart = new Variable("start", TypeEnum.TypeBool, IOEnum.Input);
        Variable chartOnly = new Variable("b", TypeEnum.TypeBool, IOEnum.Input);
        // The fourth constructor argument is the I/O port, which only the Factory I/O variables
        // are given here.
        Dictionary<string, Variable> fio = Variables(new Variable("start", TypeEnum.TypeBool, IOEnum.Input, 0), new Variable("extra", TypeEnum.TypeBool, IOEnum.Input, 1));
        Dictionary<string, Variable> chart = Variables(chartStart, chartOnly, new Variable("X1", TypeEnum.TypeBool, IOEnum.Memory), new Variable("init", TypeEnum.TypeBool, IOEnum.Initial));
        Dictionary<string, Variable> final = new Dictionary<string, Variable>();
        // Unity and Codesys are both disabled; null and an empty map fill the other arguments of
        // Merge.
        Dictionary<MainWindow.Field, bool> enabled = new Dictionary<MainWindow.Field, bool> { { MainWindow.Field.Unity, false }, { MainWindow.Field.Codesys, false } };
        // The result has one newline-terminated warning for each variable present on only one
        // side: extra is missing from the chart, b from Factory I/O.
        string warnings = new FIOSFCFusion(fio, chart, final).Merge(enabled, null, new Dictionary<string, string>());
        Assert.Equal("The file SFC Edit does not contain The variable extra\nThe file Factory I/O does not contain The variable b\n", warnings);
        // start exists on both sides and takes port 0 from the Factory I/O side.
        Assert.Equal(0, final["start"].IOPort);
        // Merge changes the chart's own object: b has no tag, so it becomes a memory variable.
        Assert.Equal(IOEnum.Memory, chartOnly.IO);
        // Factory I/O variables come first in their order, then the chart-only one, then the step
        // and init.
        Assert.Equal(new[] { "start", "extra", "b", "X1", "init" }, final.Keys);
    }

    [Fact]
    public void NamesAreCleanedCutAndMadeUnique()
    {
        Variable spaced = new Variable("Tank level", TypeEnum.TypeBool, IOEnum.Input);
        Variable taken = new Variable("aMb", TypeEnum.TypeBool, IOEnum.Input);
        Variable clash = new Variable("a-b", TypeEnum.TypeBool, IOEnum.Input);
        Variable longName = new Variable(new string('n', 40), TypeEnum.TypeBool, IOEnum.Input);
        // The replacement table comes from the default Option configuration.
        string changes = FIOSFCFusion.ChangeVarName(new List<Variable> { spaced, taken, clash, longName }, new Option().Configuration[Option.OptionList.CharacterReplacement] as Dictionary<string, string>);
        // The space becomes an underscore; a-b turns into aMb, which is taken, so it gets suffix
        // 1; the 40-character name is cut to 32. Three names change, so three lines are reported,
        // while aMb keeps its name and adds no line.
        Assert.Equal("Tank_level", spaced.AlternativeName);
        Assert.Equal("aMb", taken.AlternativeName);
        Assert.Equal("aMb1", clash.AlternativeName);
        Assert.Equal(new string('n', 32), longName.AlternativeName);
        Assert.Equal(3, changes.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Length);
        Assert.Contains("The variable a-b has been replaced by aMb1", changes);
    }

    /// <summary>
    /// Writes into the static FIOReader.Reader maps, so the values stay in place for later calls;
    /// keys are the range name plus Offset or Count, bit ranges are 16 wide and numeric ones 4.
    /// </summary>
    private static void Driver(int bitIn, int bitOut, int numericIn, int numericOut)
    {
        foreach (var range in new Dictionary<string, int> { { "BitInput", bitIn }, { "BitOutput", bitOut }, { "NumericInput", numericIn }, { "NumericOutput", numericOut } })
        {
            FIOReader.Reader.Offset[range.Key + "Offset"] = range.Value;
            FIOReader.Reader.Count[range.Key + "Count"] = range.Key.StartsWith("Bit") ? 16 : 4;
        }
    }

    [Fact]
    public void PortRangesMustNotOverlap()
    {
        // Bits 0–15 in and 16–31 out, words 1–4 in and 5–8 out: neither check finds an overlap.
        Driver(0, 16, 1, 5);
        Assert.Equal("", FIOSFCFusion.TestPortUnity());
        Assert.Equal("", FIOSFCFusion.TestPortCodesys());
        // Bit outputs from 8 fall inside the inputs 0–15, so Unity reports a boolean overlap.
        Driver(0, 8, 1, 5);
        Assert.Equal("Overlapping input/output addresses (boolean)\n", FIOSFCFusion.TestPortUnity());
        // Word outputs 3–6 meet word inputs 1–4.
        Driver(0, 16, 1, 3);
        Assert.Equal("Overlapping input/output addresses (16-bit word)\n", FIOSFCFusion.TestPortUnity());
        // With word input moved to 0, the Codesys check reports an Input overlap; with word output
        // on 1, the same start as word input, it reports an Output overlap.
        Driver(0, 16, 0, 5);
        Assert.Equal("The addresses of the bits/words (Input) overlap\n", FIOSFCFusion.TestPortCodesys());
        Driver(0, 16, 1, 1);
        Assert.Equal("The addresses of the bits/words (Output) overlap\n", FIOSFCFusion.TestPortCodesys());
    }
}
