/*
 * Lists the mismatches between two input files and asks whether to generate anyway, then reports
 * the answer to the main window. The text comes from the static TextIncoherence, which must be set
 * before the constructor runs because DisplayMessage reads it there. Each window makes exactly one
 * GenerationAnswer call: true from the Generate button, or false from the closed handler on any
 * other way of closing.
 */
using System.ComponentModel;
using System.Windows.Forms;
using LanguageClass;

namespace GReSTIC
{
    class IncoherenceWindow : Form
    {
        private bool ClickGenerer;
        /// <summary>
        /// Shared by all instances; it holds one incoherence per line, separated by newline
        /// characters.
        /// </summary>
        public static string TextIncoherence;
        private readonly Generation Gen;
        private IContainer components;
        private Label labelIncoherence;
        private ListBox incoherenceList;
        private Label labelQuestion;
        private Button buttonGenerer;
        private Button buttonAnnuler;

        internal IncoherenceWindow(Generation gen)
        {
            Gen = gen;
            InitializeComponent();
            // Replaces the designer's French texts with the strings of the current language.
            UpdateLanguage();
            DisplayMessage();
            Visible = true;
        }

        private void UpdateLanguage()
        {
            Text = Language.CurrentLanguage.ToString(TextEnum.IWName);
            labelIncoherence.Text = Language.CurrentLanguage.ToString(TextEnum.IWText1);
            labelQuestion.Text = Language.CurrentLanguage.ToString(TextEnum.IWText2);
            buttonGenerer.Text = Language.CurrentLanguage.ToString(TextEnum.MWGeneration);
            buttonAnnuler.Text = Language.CurrentLanguage.ToString(TextEnum.OptWCancel);
        }

        private void DisplayMessage()
        {
            // A trailing newline adds a final empty entry: "a\nb\n" yields "a", "b" and "".
            string[] incoMesList = TextIncoherence.Split('\n');
            foreach(string mes in incoMesList)
            {
                incoherenceList.Items.Add(mes);
            }
        }

        private void ButtonGenerer_Click(object sender, System.EventArgs e)
        {
            Gen.MainWindow.GenerationAnswer(true);
            // Set before Close because Close raises FormClosed, and the handler must see this flag
            // so that it does not also send a false answer.
            ClickGenerer = true;
            Close();
        }

        private void ButtonAnnuler_Click(object sender, System.EventArgs e)
        {
            Close();
        }

        private void IncoherenceWindow_FormClosed(object sender, FormClosedEventArgs e)
        {
            if(!ClickGenerer)
                Gen.MainWindow.GenerationAnswer(false);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.labelIncoherence = new System.Windows.Forms.Label();
            this.incoherenceList = new System.Windows.Forms.ListBox();
            this.labelQuestion = new System.Windows.Forms.Label();
            this.buttonGenerer = new System.Windows.Forms.Button();
            this.buttonAnnuler = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // labelIncoherence
            // 
            this.labelIncoherence.AutoSize = true;
            this.labelIncoherence.Location = new System.Drawing.Point(12, 9);
            this.labelIncoherence.Name = "label1";
            this.labelIncoherence.Size = new System.Drawing.Size(380, 17);
            this.labelIncoherence.TabIndex = 0;
            this.labelIncoherence.Text = "Le fichier Factory I/O et le fichier SFC Edit sont incohérent :";
            // 
            // incoherenceList
            // 
            this.incoherenceList.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.incoherenceList.FormattingEnabled = true;
            this.incoherenceList.ItemHeight = 16;
            this.incoherenceList.Location = new System.Drawing.Point(12, 29);
            this.incoherenceList.Name = "incoherenceList";
            this.incoherenceList.Size = new System.Drawing.Size(425, 212);
            this.incoherenceList.TabIndex = 1;
            // 
            // labelQuestion
            // 
            this.labelQuestion.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)))); 
            this.labelQuestion.AutoSize = true;
            this.labelQuestion.Location = new System.Drawing.Point(9, 259);
            this.labelQuestion.Name = "label2";
            this.labelQuestion.Size = new System.Drawing.Size(305, 17);
            this.labelQuestion.TabIndex = 2;
            this.labelQuestion.Text = "Voulez vous quand même générer la solution ?";
            // 
            // buttonGenerer
            // 
            this.buttonGenerer.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.buttonGenerer.Location = new System.Drawing.Point(12, 279);
            this.buttonGenerer.Name = "buttonGenerer";
            this.buttonGenerer.Size = new System.Drawing.Size(75, 23);
            this.buttonGenerer.TabIndex = 3;
            this.buttonGenerer.Text = "Générer";
            this.buttonGenerer.UseVisualStyleBackColor = true;
            this.buttonGenerer.Click += new System.EventHandler(this.ButtonGenerer_Click);
            // 
            // buttonAnnuler
            // 
            this.buttonAnnuler.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.buttonAnnuler.Location = new System.Drawing.Point(93, 279);
            this.buttonAnnuler.Name = "buttonAnnuler";
            this.buttonAnnuler.Size = new System.Drawing.Size(75, 23);
            this.buttonAnnuler.TabIndex = 4;
            this.buttonAnnuler.Text = "Annuler";
            this.buttonAnnuler.UseVisualStyleBackColor = true;
            this.buttonAnnuler.Click += new System.EventHandler(this.ButtonAnnuler_Click);
            // 
            // IncoherenceWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(449, 310);
            this.Controls.Add(this.buttonAnnuler);
            this.Controls.Add(this.buttonGenerer);
            this.Controls.Add(this.labelQuestion);
            this.Controls.Add(this.incoherenceList);
            this.Controls.Add(this.labelIncoherence);
            this.Name = "IncoherenceWindow";
            this.Text = "Incohérence entre les fichiers";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.IncoherenceWindow_FormClosed);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
