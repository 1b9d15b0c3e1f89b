/*
 * Turns one chart into Structured Text for each test, feeds it with its variables and timers to
 * each exporter, and reads the files back as XML or JSON. The constructor reads the chart,
 * translates it into sections with St, and swaps in the Reader's tag for every chart variable of
 * the same name, so the I/O carries the ports and types of the tag file. Every test writes into
 * its own temporary folder, and the Reader tests check the static driver tables that building a
 * Reader fills.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Xml;
using FIOReader;
using LanguageClass;
using SFCtoST;
using Type;
using Xunit;

public class ExportTests
{
    private readonly GetVariable getVariable = new GetVariable();
    private readonly Dictionary<string, Variable> variables;
    private readonly Dictionary<object, List<string>> sections;
    private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

    /// <summary>
    /// The chart through the SFCtoST classes, its I/O taking the ports and types of the Factory
    /// I/O tags of the same name.
    /// </summary>
    public ExportTests()
    {
        // The expected error texts come from the current language, so it is set first.
        Language.CurrentLanguage = new English();
        Directory.CreateDirectory(folder);
        XMLReading reading = new XMLReading();
        reading.Read("data/chart.xml", true);
        getVariable.Get(reading);
        sections = new St(reading).Traduit(true);
        Dictionary<string, Variable> tags = new Reader("data/fio.xml").Variables;
        // Keys stay those of GetVariables; only the value is replaced where a tag has the same
        // name.
        variables = getVariable.GetVariables().ToDictionary(v => v.Key, v => tags.ContainsKey(v.Key) ? tags[v.Key] : v.Value);
    }

    private string Program()
    {
        return St.ToText(sections);
    }

    /// <summary>The chart's timers and a timer with an end delay, as "2s/X1/5s" gives.</summary>
    private List<PTimer> Timers()
    {
        // The constructor is not public, so reflection builds the timer from "2s", "X1" and "5s";
        // with Numero 1, the exports are expected to declare TON_1_1 and TON_1_2 beside the
        // chart's TON_0.
        PTimer delayed = (PTimer)Activator.CreateInstance(typeof(PTimer), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, new object[] { "2s", "X1", "5s" }, null);
        delayed.Numero = 1;
        return getVariable.GetTimers().Values.Concat(new[] { delayed }).ToList();
    }

    /// <summary>Each declaration typed by a PLCopen derived type, as "name:type".</summary>
    private static List<string> Derived(XmlDocument document)
    {
        // In a PLCopen file a derived element sits in a type element inside the named variable,
        // hence the two steps up to reach the name.
        return document.GetElementsByTagName("derived", "http://www.plcopen.org/xml/tc6_0200").Cast<XmlElement>()
            .Select(d => ((XmlElement)d.ParentNode.ParentNode).GetAttribute("name") + ":" + d.GetAttribute("name")).ToList();
    }

    private XmlDocument Written(string name)
    {
        XmlDocument document = new XmlDocument();
        // Loading throws if the exporter wrote malformed XML, which fails the test.
        document.Load(Path.Combine(folder, name));
        return document;
    }

    [Fact]
    public void ReaderGivesTheDriverTablesAndTheTags()
    {
        Reader reader = new Reader("data/fio.xml");
        // Building a Reader fills the static Count and Offset tables read here; together they hold
        // 8 entries.
        Assert.Equal(16, Reader.Count["BitInputCount"]);
        Assert.Equal(5, Reader.Offset["NumericOutputOffset"]);
        Assert.Equal(8, Reader.Offset.Count + Reader.Count.Count);
        Variable level = reader.Variables["Level"];
        Assert.Equal(IOEnum.Input, level.IO);
        Assert.Equal(TypeEnum.TypeShort, level.Type);
        Assert.Equal(IOEnum.Output, reader.Variables["Pump"].IO);
        // Pump is an output at port 17.
        Assert.Equal(17, reader.Variables["Pump"].IOPort);
    }

    [Fact]
    public void ReaderRefusesOtherFiles()
    {
        File.WriteAllText(Path.Combine(folder, "text.xml"), "not xml");
        // A file that isn't XML gives the file-type error, built here from the same language text
        // and argument.
        Assert.Equal(Language.CurrentLanguage.ToString(TextEnum.GenErrXML_TypeFile, "Factory I/O"),
            Assert.Throws<Exception>(() => new Reader(Path.Combine(folder, "text.xml"))).Message);
        // Valid XML with a tag but no driver section gives the driver error instead.
        File.WriteAllText(Path.Combine(folder, "nodriver.xml"), "<factoryio><tag name=\"a\" type=\"Bool\" io=\"Input\" address=\"0\" /></factoryio>");
        Assert.Equal(Language.CurrentLanguage.ToString(TextEnum.GenFIOErrModbusTCP),
            Assert.Throws<Exception>(() => new Reader(Path.Combine(folder, "nodriver.xml"))).Message);
    }

    [Fact]
    public void CodesysExportHoldsProgramVariablesTimersAndTriggers()
    {
        // The Reader is built only to fill the static driver tables before the export.
        new Reader("data/fio.xml");
        ExportCodesys17.ExportCodesys_3_5_17.Export(variables, Path.Combine(folder, "codesys.xml"), "chart.xml", Timers(), Program());
        XmlDocument document = Written("codesys.xml");
        string body = document.GetElementsByTagName("xhtml")[0].InnerText;
        // The body holds the chart's equations, a trigger call for c, and the copies from and to
        // the FIO names.
        Assert.Contains("X2 := (FTX1 OR X2", body);
        Assert.Contains("RE0(CLK := c);", body);
        Assert.Contains("start := FIO.start;", body);
        Assert.Contains("FIO.Lamp := Lamp;", body);
        string declarations = document.GetElementsByTagName("localVars")[0].OuterXml;
        // Sorted because the order of the declarations in the file doesn't matter here.
        Assert.Equal(new[] { "RE0:R_TRIG", "TON_0:TON", "TON_1_1:TON", "TON_1_2:TON" }, Derived(document).OrderBy(d => d));
        Assert.Contains("name=\"init\"", declarations);
        Assert.Contains("name=\"start\"", document.GetElementsByTagName("globalVars")[0].OuterXml);
    }

    [Fact]
    public void CodesysMapsBitsByByteAndWordsByRegister()
    {
        new Reader("data/fio.xml");
        List<Variable> io = new List<Variable>
        {
            new Variable("a", TypeEnum.TypeBool, IOEnum.Input, 10),
            new Variable("n", TypeEnum.TypeShort, IOEnum.Input, 2),
            new Variable("q", TypeEnum.TypeBool, IOEnum.Output, 3),
        };
        ExportCodesys17.ExportCodesys_3_5_17.Export(io.ToDictionary(v => v.Name), Path.Combine(folder, "map.xml"), "map.xml", new List<PTimer>(), "");
        // ToDictionary would throw if two parameters shared an id.
        Dictionary<string, XmlElement> parameters = Written("map.xml").GetElementsByTagName("Parameter").Cast<XmlElement>().ToDictionary(p => p.GetAttribute("ParameterId"));
        XmlElement bits = parameters["3000"]["Mapping"];
        // Bits go by byte: port 10 is byte 1, bit 2 (10 = 8 × 1 + 2), the 1 and the final 2 in the
        // expected names.
        Assert.Equal("_x0033_000_1_0_0", ((XmlElement)bits.FirstChild).GetAttribute("name"));
        Assert.Equal("_x0033_000_1_0_0_2", ((XmlElement)bits.FirstChild.FirstChild).GetAttribute("name"));
        Assert.Equal("Application.FIO.a", bits.InnerText);
        XmlElement words = parameters["1000"]["Mapping"];
        // Words go by register, so n at port 2 carries 2 in its name.
        Assert.Equal("_x0031_000_2_0_0", ((XmlElement)words.FirstChild).GetAttribute("name"));
        Assert.Equal("Application.FIO.n", words.InnerText);
        // The output q at port 3 is byte 0, bit 3, under its own parameter.
        Assert.Equal("_x0034_000_0_0_0_3", ((XmlElement)parameters["4000"]["Mapping"].FirstChild.FirstChild).GetAttribute("name"));
        Assert.Equal("16", parameters["13"]["Value"].InnerText);
    }

    [Fact]
    public void PlcOpenExportHoldsProgramVariablesTimersAndTriggers()
    {
        ExportPlcOpen.ExportPlcOpen.Export(variables.Values, Timers(), Path.Combine(folder, "plcopen.xml"), Program());
        XmlDocument document = Written("plcopen.xml");
        string body = document.GetElementsByTagName("xhtml")[0].InnerText;
        Assert.Contains("X2 := (FTX1 OR X2", body);
        Assert.Contains("RE0", body);
        Assert.Equal(new[] { "RE0:R_TRIG", "TON_0:TON", "TON_1_1:TON", "TON_1_2:TON" }, Derived(document).OrderBy(d => d));
        Assert.Contains("name=\"Lamp\"", document.GetElementsByTagName("globalVars")[0].OuterXml);
    }

    [Fact]
    public void UnityExportHoldsSectionsVariablesAndTimers()
    {
        // Unity takes one text per section, keyed by the Grafcet's name or else by the key's text.
        Dictionary<string, string> program = sections.ToDictionary(s => s.Key is Grafcet grafcet ? grafcet.nom : s.Key.ToString(), s => string.Join("", s.Value));
        ExportUnity.ExportUnity.Export(variables.Values, Timers(), Path.Combine(folder, "unity.xef"), program);
        XmlDocument document = Written("unity.xef");
        List<string> names = document.GetElementsByTagName("variables").Cast<XmlElement>().Select(v => v.GetAttribute("name")).ToList();
        Assert.Contains("TON_0", names);
        Assert.Contains("TON_1_1", names);
        Assert.Contains("TON_1_2", names);
        Assert.Contains("init", names);
        Assert.Contains("sensor_0", names);
        string code = string.Join("\n", document.GetElementsByTagName("STSource").Cast<XmlElement>().Select(s => s.InnerText));
        Assert.Contains("FT2 := X2 AND RE(c);", code);
        Assert.Contains("start := sensor_0;", code);
        Assert.Contains("actuator_16 := Lamp;", code);
        // The file holds two section descriptions beyond the chart's own sections.
        Assert.Equal(sections.Count + 2, document.GetElementsByTagName("sectionDesc").Count);
    }

    [Fact]
    public void UnityAddressesBitsAsMAndWordsAsMW()
    {
        List<Variable> io = new List<Variable>
        {
            new Variable("q", TypeEnum.TypeBool, IOEnum.Output, 3),
            new Variable("n", TypeEnum.TypeShort, IOEnum.Output, 3),
        };
        ExportUnity.ExportUnity.Export(io, new List<PTimer>(), Path.Combine(folder, "map.xef"), new Dictionary<string, string>());
        Dictionary<string, string> addresses = Written("map.xef").GetElementsByTagName("variables").Cast<XmlElement>()
            .Where(v => v.HasAttribute("topologicalAddress")).ToDictionary(v => v.GetAttribute("name"), v => v.GetAttribute("topologicalAddress"));
        // A bit output at port 3 is addressed %M3 and a word output at the same port %MW3, under
        // different names, so the two can share a port.
        Assert.Equal("%M3", addresses["actuator_3"]);
        Assert.Equal("%MW3", addresses["actuator_M3"]);
    }

    [Fact]
    public void JsonExportSortsTheVariablesByRole()
    {
        // The JSON groups the variable names under the role keys read below.
        ExportJsonVar.Export(Path.Combine(folder, "vars.json"), getVariable);
        Dictionary<string, object> json = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(folder, "vars.json")));
        Assert.Contains("start", ((ArrayList)json["entrees"]).Cast<string>());
        Assert.Contains("FTX1", ((ArrayList)json["internes"]).Cast<string>());
        Assert.Contains("init", ((ArrayList)json["initialisations"]).Cast<string>());
        Assert.Contains("Timers_0", ((ArrayList)json["sorties"]).Cast<string>());
        Assert.Contains("Lamp", ((ArrayList)json["observations"]).Cast<string>());
    }
}
