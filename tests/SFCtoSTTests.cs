/*
 * Runs the SFC-to-ST converter on small charts, both through its main form and through XMLReading,
 * GetVariable and St directly. Messages are checked in French, which the constructor sets
 * globally. Private members of FrmMain are reached by reflection, and exceptions from the invoked
 * method are unwrapped so that Assert.Throws sees their own type. Most conversion tests write one
 * grafcet from the Loop template to a temporary file and check either the exception thrown or
 * lines of the resulting text.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using LanguageClass;
using SFCtoST;
using Xunit;

public class SFCtoSTTests
{
    public SFCtoSTTests()
    {
        Language.CurrentLanguage = new French();
    }

    private static object Field(object owner, string name)
    {
        // GetField returns null for an unknown name, which makes the GetValue call throw
        // NullReferenceException.
        return owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
    }

    private static void Generate(FrmMain window, string file)
    {
        ((TextBox)Field(window, "tbxInputFile")).Text = file;
        // Calls the form's private OpenGrafcet after the input file box has been filled, as the
        // generate button would.
        try
        {
            typeof(FrmMain).GetMethod("OpenGrafcet", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(window, null);
        }
        catch (TargetInvocationException e)
        {
            // Invoke wraps whatever the method throws; rethrowing the inner exception lets tests
            // check its real type and message.
            throw e.InnerException;
        }
    }

    [Fact]
    public void GenerateButtonShowsTheStOfTheChart()
    {
        using (FrmMain window = new FrmMain())
        {
            Generate(window, "data/chart.xml");
            string shown = ((RichTextBox)Field(window, "txtCodeSt")).Text;
            // Carriage returns are removed from both sides so that line endings do not affect the
            // comparison.
            Assert.Equal(File.ReadAllText("data/chart.st").Replace("\r", ""), shown.Replace("\r", ""));
        }
    }

    [Fact]
    public void MissingChartFileIsReported()
    {
        using (FrmMain window = new FrmMain())
        {
            Assert.Equal("Le fichier n'existe pas", Assert.Throws<Exception>(() => Generate(window, "data/none.xml")).Message);
        }
        // Read throws different exceptions for a missing path, whose message names the file, and
        // for an empty one.
        Assert.Contains("none.xml", Assert.Throws<SFCFileNotFoundException>(() => new XMLReading().Read("none.xml", true)).Message);
        Assert.Throws<SFCEmptyFileException>(() => new XMLReading().Read("", true));
    }

    private static string Chart(string steps)
    {
        string path = Path.GetTempFileName();
        // steps is inserted raw into sequence 1 of grafcet G1, so callers may close these elements
        // and open more sequences or grafcets; the closing tags added here finish the last one
        // they open.
        File.WriteAllText(path, "<sfc><grafcet name=\"G1\" type=\"normal\" owner=\"\"><sequence id=\"1\">" + steps + "</sequence></grafcet></sfc>");
        return path;
    }

    private static string Convert(string steps)
    {
        XMLReading reading = new XMLReading();
        reading.Read(Chart(steps), true);
        // GetVariable runs on the reading before St translates it; false is passed to Traduit.
        new GetVariable().Get(reading);
        return St.ToText(new St(reading).Traduit(false));
    }

    /// <summary>
    /// Initial step X1 with {0} for its actions and {1} for the condition of its outgoing
    /// transition, then X2, left on b.
    /// </summary>
    private const string Loop = "<step name=\"X1\" type=\"initial\">{0}</step><transition><condition>{1}</condition></transition><step name=\"X2\" type=\"normal\"></step><transition><condition>b</condition></transition>";

    [Fact]
    public void EquationTypesRejectWrongOperators()
    {
        // Subtraction has no boolean meaning; brackets hold a numeric comparison only.
        Exception minus = Assert.Throws<SFCGenException>(() => Convert(string.Format(Loop, "", "a - b")));
        Assert.Contains(Language.CurrentLanguage.ToString(TextEnum.OperMinus), minus.Message);
        // Brackets nested inside brackets are refused, and so is a chain of two equalities.
        Exception bracket = Assert.Throws<SFCGenException>(() => Convert(string.Format(Loop, "", "[[a &gt; 2] &gt; 1]")));
        Assert.Contains(Language.CurrentLanguage.ToString(TextEnum.GenSFCErrBracket), bracket.Message);
        Exception format = Assert.Throws<SFCGenException>(() => Convert(string.Format(Loop, "", "a = b = c")));
        Assert.Contains(Language.CurrentLanguage.ToString(TextEnum.GenSFCErrFormat), format.Message);
    }

    [Fact]
    public void ActionsWithoutOneOutputAreRefused()
    {
        // The action text a OR b has no single output to assign.
        Assert.Contains(Language.CurrentLanguage.ToString(TextEnum.GenSFCErrMultipleOutput),
            Assert.Throws<SFCFormatException>(() => Convert(string.Format(Loop, "<action type=\"normal\"><text>a OR b</text><condition></condition></action>", "a"))).Message);
    }

    [Fact]
    public void ForcingOrdersNeedBracesAndKnownTargets()
    {
        string action = "<action type=\"forcing order\"><text>{0}</text><condition></condition></action>";
        // G1 with no braces, the unknown grafcet G9, and the step list 2, 7, 9 where only X2
        // exists give three different exceptions; the last one names X7 and X9.
        Assert.Throws<SFCForcingOrderBracketException>(() => Convert(string.Format(Loop, string.Format(action, "G1"), "a")));
        Assert.Throws<SFCForcingOrderUnknownGrafcetException>(() => Convert(string.Format(Loop, string.Format(action, "G9{INIT}"), "a")));
        Exception steps = Assert.Throws<SFCForcingOrderUnknownStepException>(() => Convert(string.Format(Loop, string.Format(action, "G1{2, 7, 9}"), "a")));
        Assert.Contains("X7, X9", steps.Message);
    }

    [Fact]
    public void StepAndTransitionNamesMustDiffer()
    {
        // FTX1 is the name the converter gives the transition after X1, as other outputs show, so
        // a step with that name clashes.
        Assert.Throws<ErrorStepSameNameException>(() => Convert("<step name=\"FTX1\" type=\"initial\"></step><step name=\"X1\" type=\"normal\"></step><transition><condition>a</condition></transition>"));
    }

    [Fact]
    public void EdgesBecomeHelperVariablesWithoutTriggerFunctions()
    {
        string st = Convert(string.Format(Loop, "", "<re />a"));
        // RE0 holds a and RE0p its previous value, so the transition fires only when a is true and
        // was false before.
        Assert.Contains("RE0 := a;\nFTX1 := X1 AND RE0 AND NOT RE0p;", st);
        Assert.Contains("RE0p := RE0;", st);
    }

    [Fact]
    public void UnlinkedDivergenceIsReported()
    {
        // The first chart is linked when the second begins: its empty branch leads nowhere.
        string chart = Chart("<step name=\"X1\" type=\"initial\"></step></sequence><hlink type=\"div or\" seqid=\"1\"><b seqid=\"2\" /></hlink><sequence id=\"2\"></sequence></grafcet><grafcet name=\"G2\" type=\"normal\" owner=\"\"><sequence id=\"3\">");
        XMLReading reading = new XMLReading();
        // The exception comes from Read itself, before any conversion.
        Assert.Throws<SFCUnlinkedSequenceException>(() => reading.Read(chart, true));
    }

    [Fact]
    public void NegatedOperatorsNegateTheWholeOperation()
    {
        // Each negated operator becomes NOT over the whole operation rather than over one operand.
        Assert.Contains("FTX1 := X1 AND (NOT (a OR b));", Convert(string.Format(Loop, "", "a nor b")));
        Assert.Contains("FTX1 := X1 AND NOT (a AND b);", Convert(string.Format(Loop, "", "a nand b")));
        Assert.Contains("FTX1 := X1 AND NOT (a XOR b);", Convert(string.Format(Loop, "", "a xnor b")));
    }

    [Fact]
    public void EnclosureOfAStepThatIsNeverLeftHasPlainConditions()
    {
        // X9 is an initial enclosing step in G1 and owns the enclosure G2; X9 is never left, so
        // X2's equation has no term for it.
        string st = Convert("<step name=\"X9\" type=\"initialEnclosing\"></step></sequence></grafcet><grafcet name=\"G2\" type=\"enclosure\" owner=\"X9\"><sequence id=\"2\">" + string.Format(Loop, "", "a"));
        Assert.Contains("X2 := (FTX1 OR X2 AND NOT FTX2) AND NOT init;", st);
    }

    [Fact]
    public void BranchesJumpingBackToOneSequence()
    {
        // X1 leads through an empty sequence to a divergence whose two branches jump back to X1.
        // A chart that fails to link opens a message box, so the result is awaited on a thread.
        System.Threading.Tasks.Task<string> st = System.Threading.Tasks.Task.Run(() => Convert("<step name=\"X1\" type=\"initial\"></step></sequence><sequence id=\"5\"></sequence><jump seqid_from=\"1\" seqid_to=\"5\" />"
            + "<hlink type=\"div or\" seqid=\"5\"><b seqid=\"2\" /><b seqid=\"3\" /></hlink><sequence id=\"2\"><transition><condition>a</condition></transition><step name=\"X2\" type=\"normal\"></step><transition><condition>b</condition></transition></sequence><jump seqid_from=\"2\" seqid_to=\"1\" />"
            + "<sequence id=\"3\"><transition><condition>c</condition></transition><step name=\"X3\" type=\"normal\"></step><transition><condition>d</condition></transition></sequence><jump seqid_from=\"3\" seqid_to=\"1\" /><sequence id=\"4\">"));
        // Wait returns false after ten seconds, so the test fails instead of hanging.
        Assert.True(st.Wait(10000), "timed out");
        // X1 is set by the last transition of either branch, kept until one of its outgoing
        // transitions fires, and set again by init.
        Assert.Contains("X1 := FTX2 OR FTX3 OR X1 AND NOT (FT1 OR FT2) OR init;", st.Result);
    }
}
