/*
 * Runs one generation in two calls. Start reads the Factory I/O file and the chart and merges
 * their variables. Continue translates the chart and writes the files. When the merge reports
 * warnings, Start returns after opening the incoherence window, and Continue is called later
 * through MainWindow.GenerationAnswer; this is why the chart reading and the variable extraction
 * are kept in fields. Any exception escaping either call is caught by MainWindow.Run and shown as
 * an error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bess;
using LanguageClass;
using SFCtoST;
using static GReSTIC.MainWindow;

namespace GReSTIC
{
    /// <summary>
    /// One generation: reads the Factory I/O file and the chart, merges their variables, then,
    /// unless the user stops it on their incoherences, translates the chart (with BESS's code when
    /// asked) and writes every enabled destination.
    /// </summary>
    internal class Generation
    {
        internal MainWindow MainWindow { get; }
        private readonly Dictionary<Field, string> files;
        private readonly Dictionary<Field, bool> enabled;
        private readonly bool withBess;
        private readonly Option option;
        private XMLReading reading;
        private GetVariable getVariable;

        /// <summary>
        /// The merged variables and the program, once generated.
        /// </summary>
        internal Dictionary<string, Type.Variable> Variables { get; } = new Dictionary<string, Type.Variable>();
        internal string Program { get; private set; }

        internal Generation(MainWindow mainWindow, Dictionary<Field, string> files, Dictionary<Field, bool> enabled, bool withBess, Option option)
        {
            MainWindow = mainWindow;
            this.files = files;
            this.enabled = enabled;
            this.withBess = withBess;
            this.option = option;
        }

        private static string Text(TextEnum text, string value = null)
        {
            return value == null ? Language.CurrentLanguage.ToString(text) : Language.CurrentLanguage.ToString(text, value);
        }

        /// <summary>
        /// Merge's warnings open the incoherence window, whose answer comes back through
        /// MainWindow.GenerationAnswer; without warnings the generation goes on at once.
        /// </summary>
        internal void Start()
        {
            MainWindow.Display(Text(TextEnum.GenStart) + " (" + Text(withBess ? TextEnum.WithBESS : TextEnum.WithoutBESS).Trim() + ")");
            MainWindow.Display(Text(TextEnum.GenConfig_TypeFile, Text(TextEnum.FIO)));
            // Reader throws when the file is not valid XML or has no driver element; that
            // exception ends Start here and reaches the user through MainWindow.Run.
            FIOReader.Reader reader = new FIOReader.Reader(files[Field.FIO]);
            MainWindow.Display(Text(TextEnum.GenConfig_TypeFile, Text(TextEnum.SFC)));
            reading = new XMLReading();
            reading.Read(files[Field.SFC], (bool)option.Configuration[Option.OptionList.EdgeFunctions]);
            // When the chart reading flags an error, the generation ends without a further message
            // from here, and Continue is never reached.
            if (reading.erreur) return;
            getVariable = new GetVariable();
            getVariable.Get(reading);

            MainWindow.Display(Text(TextEnum.GenCoherenceStart));
            // The generation's own Variables dictionary is passed in beside the two sources.
            // AddVariables later keeps names already present, so whatever the merge leaves there
            // takes precedence over edge and BESS variables of the same name.
            string warnings = new FIOSFCFusion(reader.Variables, getVariable.GetVariables(), Variables)
                .Merge(enabled, reader, (Dictionary<string, string>)option.Configuration[Option.OptionList.CharacterReplacement]);
            if (warnings != "")
            {
                MainWindow.Display(warnings);
                IncoherenceWindow.TextIncoherence = warnings.TrimEnd('\n');
                // The form stays disabled until the answer comes back through GenerationAnswer,
                // which enables it again before continuing or dropping this generation.
                MainWindow.Enabled = false;
                new IncoherenceWindow(this);
                return;
            }
            Continue();
        }

        internal void Continue()
        {
            MainWindow.Display(Text(TextEnum.GenST));
            Dictionary<object, List<string>> sections = new St(reading).Traduit((bool)option.Configuration[Option.OptionList.EdgeFunctions]);
            AddVariables(getVariable.GetEdges());
            // Program is set here, before any BESS code is appended. Without split grafcets, the
            // Unity main section therefore holds only the translated chart, and the BESS code gets
            // its own section below.
            Program = St.ToText(sections);
            // Unity takes one section per grafcet when they are split, else one for the program.
            Dictionary<string, string> unity = new Dictionary<string, string>();
            if ((bool)option.Configuration[Option.OptionList.SplitGrafcet] && sections != null)
                foreach (KeyValuePair<object, List<string>> section in sections)
                    unity[section.Key is Grafcet grafcet ? grafcet.nom : section.Key.ToString()] = string.Join("", section.Value);
            else
                unity[Text(TextEnum.MainGrafcet)] = Program;

            if (withBess)
            {
                MainWindow.Display(Text(TextEnum.GenConfig_TypeFile, Text(TextEnum.Bess)));
                MainWindow.Display(BessExe.Execute(files[Field.Bess]));
                // The solution is copied beside the problem under the first free "_sol" name.
                string problem = Path.GetFullPath(files[Field.Bess]);
                // Of the files named like "<problem>_sol*.txt" in the problem's folder, the one
                // written last is read. With none, Last throws, and the message reaches the user
                // through MainWindow.Run.
                string solution = Directory.GetFiles(Path.GetDirectoryName(problem), Path.GetFileNameWithoutExtension(problem) + "_sol*.txt")
                    .OrderBy(File.GetLastWriteTimeUtc).Last();
                ReadSolution readSolution = new ReadSolution();
                AddVariables(readSolution.Read(solution));
                string code = readSolution.GetCode(getVariable.GetTransitionsInitStep());
                Program += "(* " + Text(TextEnum.Bess) + " *)\r\n" + code;
                unity[Text(TextEnum.Bess)] = code;
            }

            // The same timers go to the Unity, Codesys and PLCopen exports.
            ICollection<PTimer> timers = getVariable.GetTimers().Values;
            Write(Field.Unity, path => ExportUnity.ExportUnity.Export(Variables.Values, timers, path, unity));
            Write(Field.Codesys, path => ExportCodesys17.ExportCodesys_3_5_17.Export(Variables, path, Path.GetFileName(files[Field.SFC]), timers, Program));
            Write(Field.PlcOpen, path => ExportPlcOpen.ExportPlcOpen.Export(Variables.Values, timers, path, Program));
            Write(Field.Text, path => File.WriteAllText(path, Program));
            Write(Field.Json, path => ExportJsonVar.Export(path, getVariable));
        }

        private void AddVariables(Dictionary<string, Type.Variable> variables)
        {
            foreach (KeyValuePair<string, Type.Variable> variable in variables)
                if (!Variables.ContainsKey(variable.Key)) Variables.Add(variable.Key, variable.Value);
        }

        /// <summary>
        /// A disabled destination is skipped. The label is found by parsing the field's name as a
        /// TextEnum, so each destination Field needs a TextEnum member of the same name; that
        /// lookup sits outside the try. A failing export is reported and shown as an error, and the
        /// later destinations are still written.
        /// </summary>
        private void Write(Field field, Action<string> export)
        {
            if (!enabled[field]) return;
            string name = Text((TextEnum)Enum.Parse(typeof(TextEnum), field.ToString()));
            MainWindow.Display(Text(TextEnum.GenWriting_TypeFile, name));
            try
            {
                export(files[field]);
                MainWindow.Display(Text(TextEnum.GenWrited_TypeFile, name));
            }
            catch (Exception e)
            {
                MainWindow.Display(Text(TextEnum.GenErrWrited_TypeFile, name));
                MainWindow.ShowError(e.Message);
            }
        }
    }
}
