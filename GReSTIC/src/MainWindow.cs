/*
 * Builds the form by hand from the Field enum and the Files table, checks the chosen paths, and
 * drives a Generation through Run so that any exception it throws becomes an error message.
 * Generate creates the Generation and calls Start. When the incoherence window answers,
 * GenerationAnswer either calls Continue or drops the Generation. The error and incoherence
 * windows are opened with the form disabled, and ActivateAll gives it back. Simulate opens the
 * program of the last Generation once that Program is set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using LanguageClass;
using PlcSimulator;

namespace GReSTIC
{
    /// <summary>
    /// The main window: the source files (Factory I/O, SFC Edit, BESS) and the destination files,
    /// each enabled by its box, the generation with or without BESS, its messages, and the
    /// simulation of the last program generated.
    /// </summary>
    public class MainWindow : Form
    {
        /// <summary>
        /// Order matters: the sources come first, so "field &lt;= Field.Bess" selects the sources
        /// and "field &gt; Field.SFC" selects the boxes the user may toggle. A new Field must go on
        /// the right side of Bess and needs an entry in Files.
        /// </summary>
        public enum Field
        {
            FIO, SFC, Bess, Unity, Codesys, PlcOpen, Text, Json
        }

        /// <summary>
        /// The label and the extension of each file.
        /// </summary>
        private static readonly Dictionary<Field, KeyValuePair<TextEnum, string>> Files = new Dictionary<Field, KeyValuePair<TextEnum, string>>
        {
            { Field.FIO, new KeyValuePair<TextEnum, string>(TextEnum.FIO, ".xml") },
            { Field.SFC, new KeyValuePair<TextEnum, string>(TextEnum.SFC, ".xml") },
            { Field.Bess, new KeyValuePair<TextEnum, string>(TextEnum.Bess, ".txt") },
            { Field.Unity, new KeyValuePair<TextEnum, string>(TextEnum.Unity, ".xef") },
            { Field.Codesys, new KeyValuePair<TextEnum, string>(TextEnum.Codesys, ".xml") },
            { Field.PlcOpen, new KeyValuePair<TextEnum, string>(TextEnum.PlcOpen, ".xml") },
            { Field.Text, new KeyValuePair<TextEnum, string>(TextEnum.Text, ".txt") },
            { Field.Json, new KeyValuePair<TextEnum, string>(TextEnum.Json, ".json") },
        };

        /// <summary>
        /// The same Option is passed to every Generation and OptionWindow, which read and update
        /// its Configuration.
        /// </summary>
        internal readonly Option Option = new Option();
        internal readonly Dictionary<Field, CheckBox> Boxes = new Dictionary<Field, CheckBox>();
        internal readonly Dictionary<Field, TextBox> Paths = new Dictionary<Field, TextBox>();
        private readonly Dictionary<Field, Button> browse = new Dictionary<Field, Button>();
        private readonly GroupBox sources = new GroupBox(), destinations = new GroupBox();
        internal readonly RadioButton WithBess = new RadioButton(), WithoutBess = new RadioButton();
        private readonly Button generate = new Button(), simulate = new Button(), options = new Button();
        private readonly LinkLabel version = new LinkLabel();
        private readonly Label display = new Label();
        internal readonly ListBox Messages = new ListBox();

        /// <summary>
        /// The last generation, whose program and variables Simulate opens.
        /// </summary>
        internal Generation Generation { get; private set; }
        internal Simulation Simulation { get; private set; }

        public MainWindow()
        {
            ClientSize = new Size(760, 640);
            // Rows are 30 apart. The sources sit at 20, 50 and 80 in their 110-high group; the
            // destinations restart at 20 with Unity and run to 140 in a 170-high group. This
            // relies on Files.Keys coming in the enum's order.
            int y = 20;
            foreach (Field field in Files.Keys)
            {
                GroupBox group = field <= Field.Bess ? sources : destinations;
                if (field == Field.Unity) y = 20;
                // The two sources that every generation reads are always used.
                Boxes[field] = new CheckBox { Checked = field != Field.Bess, Enabled = field > Field.SFC };
                Paths[field] = new TextBox();
                browse[field] = new Button();
                Boxes[field].SetBounds(10, y, 220, 24);
                Paths[field].SetBounds(235, y, 390, 24);
                browse[field].SetBounds(635, y - 2, 90, 26);
                group.Controls.AddRange(new Control[] { Boxes[field], Paths[field], browse[field] });
                Field current = field;
                browse[field].Click += (sender, e) => Browse(current);
                y += 30;
            }
            sources.SetBounds(10, 10, 740, 110);
            destinations.SetBounds(10, 125, 740, 170);
            WithoutBess.SetBounds(20, 305, 200, 24);
            WithBess.SetBounds(230, 305, 200, 24);
            WithoutBess.Checked = true;
            // These two handlers keep the BESS box and the radio buttons in step. They do not
            // loop, because setting Checked to its current value raises no CheckedChanged:
            // checking the box checks WithBess, whose handler then sets the box to true again
            // without a new event.
            WithBess.CheckedChanged += (sender, e) => Boxes[Field.Bess].Checked = WithBess.Checked;
            Boxes[Field.Bess].CheckedChanged += (sender, e) => (Boxes[Field.Bess].Checked ? WithBess : WithoutBess).Checked = true;
            generate.SetBounds(20, 340, 160, 32);
            simulate.SetBounds(190, 340, 160, 32);
            options.SetBounds(360, 340, 160, 32);
            version.SetBounds(640, 348, 110, 24);
            display.SetBounds(10, 380, 300, 20);
            Messages.SetBounds(10, 400, 740, 230);
            Messages.HorizontalScrollbar = true;
            Controls.AddRange(new Control[] { sources, destinations, WithoutBess, WithBess, generate, simulate, options, version, display, Messages });

            generate.Click += (sender, e) => Generate();
            simulate.Click += (sender, e) => Simulate();
            options.Click += (sender, e) => new OptionWindow(this).ShowDialog(this);
            version.LinkClicked += (sender, e) => new Version().ShowDialog(this);
            UpdateLanguage();
        }

        /// <summary>
        /// Writes every text in the current language, here and in the open simulator.
        /// </summary>
        internal void UpdateLanguage()
        {
            Language language = Language.CurrentLanguage;
            Text = language.ToString(TextEnum.MWAppName);
            sources.Text = language.ToString(TextEnum.MWSourceFiles);
            destinations.Text = language.ToString(TextEnum.MWDestinationFiles);
            foreach (Field field in Files.Keys)
            {
                Boxes[field].Text = language.ToString(Files[field].Key);
                browse[field].Text = language.ToString(TextEnum.MWBrowse);
            }
            WithBess.Text = language.ToString(TextEnum.WithBESS);
            WithoutBess.Text = language.ToString(TextEnum.WithoutBESS);
            generate.Text = language.ToString(TextEnum.MWGeneration);
            simulate.Text = language.ToString(TextEnum.MWSimulation);
            options.Text = language.ToString(TextEnum.MWOption);
            version.Text = Option.Version;
            display.Text = language.ToString(TextEnum.Display);
            // The simulator's texts are refreshed only while it is still open.
            if (Simulation != null && !Simulation.IsDisposed) Simulation.SetTexts();
        }

        private void Browse(Field field)
        {
            // Sources are opened and must exist, while destinations are saved and may be new. The
            // filter shows the file kind's label and accepts only its extension, such as "*.xef"
            // for Unity.
            FileDialog dialog = field <= Field.Bess ? new OpenFileDialog() : new SaveFileDialog();
            dialog.Filter = Language.CurrentLanguage.ToString(Files[field].Key) + "|*" + Files[field].Value;
            if (dialog.ShowDialog(this) == DialogResult.OK) Paths[field].Text = dialog.FileName;
        }

        internal void Display(string text)
        {
            // A multi-line message becomes one list item per line, with empty lines dropped, and
            // the list then scrolls to its last item.
            foreach (string line in text.Split('\n'))
                if (line != "") Messages.Items.Add(line);
            Messages.TopIndex = Messages.Items.Count - 1;
        }

        /// <summary>
        /// Checks that every file used exists, for the sources, and has its kind's extension, then
        /// starts a generation.
        /// </summary>
        internal void Generate()
        {
            Dictionary<Field, bool> enabled = new Dictionary<Field, bool>();
            Dictionary<Field, string> paths = new Dictionary<Field, string>();
            foreach (Field field in Files.Keys)
            {
                // Every field's path and state are copied, unchecked ones included, so the
                // Generation can look up any Field; only checked fields are validated.
                enabled[field] = Boxes[field].Checked;
                paths[field] = Paths[field].Text;
                if (!enabled[field]) continue;
                // The extension is compared without regard to case, so "scene.XML" passes for
                // ".xml". The first failing field shows one error and no generation starts, which
                // leaves the previous Generation in place.
                if (!Path.GetExtension(paths[field]).Equals(Files[field].Value, StringComparison.OrdinalIgnoreCase))
                {
                    ShowError(Language.CurrentLanguage.ToString(Files[field].Key) + " : " + Language.CurrentLanguage.ToString(TextEnum.MWErrorExt_Ext, Files[field].Value));
                    return;
                }
                if (field <= Field.Bess && !File.Exists(paths[field]))
                {
                    ShowError(Language.CurrentLanguage.ToString(TextEnum.ErrNonexistentFile_File, paths[field]));
                    return;
                }
            }
            // Generation is replaced before Start runs. If Start fails or is waiting on
            // incoherences, its Program is still null and Simulate does nothing.
            Generation = new Generation(this, paths, enabled, WithBess.Checked, Option);
            Run(Generation.Start);
        }

        /// <summary>
        /// Any exception thrown by the step, including the translated ones from the readers, is
        /// shown as an error instead of leaving the click handler.
        /// </summary>
        private void Run(System.Action step)
        {
            try
            {
                step();
            }
            catch (Exception e)
            {
                ShowError(e.Message);
            }
        }

        /// <summary>
        /// The incoherence window's answer: go on with the generation, or stop it.
        /// </summary>
        internal void GenerationAnswer(bool generate)
        {
            ActivateAll();
            // On a refusal the generation is dropped, so Simulate does nothing until a new one
            // completes.
            if (generate) Run(Generation.Continue);
            else Generation = null;
        }

        internal void ShowError(string message)
        {
            Display(Language.CurrentLanguage.ToString(TextEnum.MWError) + " : " + message);
            // The form stays disabled behind the error window; ActivateAll is what enables it
            // again.
            Enabled = false;
            new ErrorWindow(this, message);
        }

        /// <summary>
        /// Gives the window back to the user once a dialog has closed.
        /// </summary>
        internal void ActivateAll()
        {
            Enabled = true;
            Activate();
        }

        internal void Simulate()
        {
            // Returns quietly when there is no generation or when it has not yet reached Continue.
            if (Generation?.Program == null) return;
            // Each call opens a new simulator on the current program and variables, and this
            // newest one is the one UpdateLanguage refreshes.
            Simulation = new Simulation(Generation.Program, Generation.Variables.Values);
            Simulation.Show();
        }
    }
}
