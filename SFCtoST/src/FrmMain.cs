/*
 * Builds the main window and turns a chosen SFC file into Structured Text. A click on the generate
 * button runs OpenGrafcet: it clears the shared variable tables, reads the file with XMLReading,
 * and stops if the reader flags an error. Otherwise it collects variables and shows the St
 * translation in the text box. Progress lines go to the list view through DisplayMessage, which
 * can be called from any thread. Any exception thrown during generation reaches the click handler
 * and is shown in a message box.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using LanguageClass;
using ParserClass;

namespace SFCtoST
{
    public partial class FrmMain : Form
    {
        private Variables oVariables = new Variables();
        public FrmMain()
        {
            InitializeComponent();
        }

        private void btnInputFile_Click(object sender, EventArgs e)
        {
            // A new dialog is built on each click, so no filter or start folder carries over
            // between clicks.
            _inputFileDialog = new OpenFileDialog();
            if (_inputFileDialog.ShowDialog() == DialogResult.OK)
                tbxInputFile.Text = _inputFileDialog.FileName;
        }

        private void btnGenereST_Click(object sender, EventArgs e)
        {
            try
            {
                // Exceptions from reading or translating, including a missing file, end here as an
                // error box rather than closing the application.
                OpenGrafcet();
            }
            catch (Exception error_message)
            {
                MessageBox.Show(error_message.Message, "ERREUR", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }
        
        public void DisplayMessage(string text, Color couleur)
        {
            // Controls may only be changed on their own UI thread, so a call from another thread
            // is re-sent through Invoke with the same arguments.
            if(LvExecution.InvokeRequired)
            {
                dAffiche d = DisplayMessage;
                this.Invoke(d, new object[] { text, couleur });
            }
            else
            {
                LvExecution.Items.Add(text);
                // Scrolls the list so the newest message is visible; the item just added is always
                // at Count - 1.
                LvExecution.TopItem = LvExecution.Items[LvExecution.Items.Count - 1];
                LvExecution.Items[LvExecution.Items.Count - 1].ForeColor = couleur;
            }
        }

        public void updateCodeGenere(string code)
        {
            txtCodeSt.Text = code;
        }

        private void OpenGrafcet()
        {
            if (File.Exists(tbxInputFile.Text))
            {
                // The tables are emptied first so that steps and transitions from a previously
                // opened file do not mix into this run.
                oVariables.ClearVariable();

                DisplayMessage("********* fichier (" + tbxInputFile.Text + ") ouvert ***************", Color.Green);

                XMLReading xmlReading = new XMLReading();
                xmlReading.Read(tbxInputFile.Text, true);
                // When the reader reports an error, nothing is generated and the success message
                // is not shown.
                if (xmlReading.erreur) return;
                new GetVariable().Get(xmlReading);
                updateCodeGenere(St.ToText(new St(xmlReading).Traduit(true)));
                DisplayMessage("********* code ST généré ***************", Color.Green);
            }
            else
            {
                throw new Exception("Le fichier n'existe pas");
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the controls, places them, and wires both button clicks to their handlers.
        /// </summary>
        private void InitializeComponent()
        {
            this.btnInputFile = new System.Windows.Forms.Button();
            this.tbxInputFile = new System.Windows.Forms.TextBox();
            this.labelSfcFile = new System.Windows.Forms.Label();
            this.openFileDialog = new System.Windows.Forms.OpenFileDialog();
            this.btnGenereST = new System.Windows.Forms.Button();
            this.ColumnHeaderMessage = new System.Windows.Forms.ColumnHeader();
            this.LvExecution = new System.Windows.Forms.ListView();
            this.labelCodeSt = new System.Windows.Forms.Label();
            this.txtCodeSt = new System.Windows.Forms.RichTextBox();
            this.SuspendLayout();
            // 
            // btnInputFile
            // 
            this.btnInputFile.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.btnInputFile.Location = new System.Drawing.Point(457, 13);
            this.btnInputFile.Name = "btnInputFile";
            this.btnInputFile.Size = new System.Drawing.Size(100, 25);
            this.btnInputFile.TabIndex = 5;
            this.btnInputFile.Text = "Parcourir";
            this.btnInputFile.UseVisualStyleBackColor = true;
            this.btnInputFile.Click += new System.EventHandler(this.btnInputFile_Click);
            // 
            // tbxInputFile
            // 
            this.tbxInputFile.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.tbxInputFile.Location = new System.Drawing.Point(166, 13);
            this.tbxInputFile.Name = "tbxInputFile";
            this.tbxInputFile.Size = new System.Drawing.Size(285, 22);
            this.tbxInputFile.TabIndex = 4;
            // 
            // labelSfcFile
            // 
            this.labelSfcFile.AutoSize = true;
            this.labelSfcFile.Location = new System.Drawing.Point(12, 18);
            this.labelSfcFile.Name = "label1";
            this.labelSfcFile.Size = new System.Drawing.Size(80, 17);
            this.labelSfcFile.TabIndex = 3;
            this.labelSfcFile.Text = "Fichier SFC";
            // 
            // openFileDialog
            // 
            this.openFileDialog.DefaultExt = "xml";
            this.openFileDialog.FileName = "openFileDialog";
            this.openFileDialog.Title = "Choisir un fichier factoryio";
            // 
            // btnGenereST
            // 
            this.btnGenereST.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnGenereST.Location = new System.Drawing.Point(776, 15);
            this.btnGenereST.Name = "btnGenereST";
            this.btnGenereST.Size = new System.Drawing.Size(170, 34);
            this.btnGenereST.TabIndex = 6;
            this.btnGenereST.Text = "Générer code ST";
            this.btnGenereST.UseVisualStyleBackColor = true;
            this.btnGenereST.Click += new System.EventHandler(this.btnGenereST_Click);
            // 
            // ColumnHeaderMessage
            // 
            this.ColumnHeaderMessage.Width = 918;
            // 
            // LvExecution
            // 
            this.LvExecution.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)));
            this.LvExecution.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.ColumnHeaderMessage});
            this.LvExecution.HideSelection = false;
            this.LvExecution.Location = new System.Drawing.Point(15, 56);
            this.LvExecution.Margin = new System.Windows.Forms.Padding(4);
            this.LvExecution.MultiSelect = false;
            this.LvExecution.Name = "LvExecution";
            this.LvExecution.Size = new System.Drawing.Size(265, 550);
            this.LvExecution.TabIndex = 37;
            this.LvExecution.UseCompatibleStateImageBehavior = false;
            this.LvExecution.View = System.Windows.Forms.View.Details;
            // 
            // labelCodeSt
            // 
            this.labelCodeSt.AutoSize = true;
            this.labelCodeSt.Location = new System.Drawing.Point(297, 56);
            this.labelCodeSt.Name = "label2";
            this.labelCodeSt.Size = new System.Drawing.Size(112, 17);
            this.labelCodeSt.TabIndex = 39;
            this.labelCodeSt.Text = "Code ST généré";
            // 
            // txtCodeSt
            // 
            this.txtCodeSt.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtCodeSt.Location = new System.Drawing.Point(300, 87);
            this.txtCodeSt.Name = "txtCodeSt";
            this.txtCodeSt.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.txtCodeSt.Size = new System.Drawing.Size(636, 519);
            this.txtCodeSt.TabIndex = 40;
            this.txtCodeSt.Text = "";
            // 
            // FrmMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(959, 618);
            this.Controls.Add(this.txtCodeSt);
            this.Controls.Add(this.labelCodeSt);
            this.Controls.Add(this.LvExecution);
            this.Controls.Add(this.btnGenereST);
            this.Controls.Add(this.btnInputFile);
            this.Controls.Add(this.tbxInputFile);
            this.Controls.Add(this.labelSfcFile);
            this.Name = "FrmMain";
            this.Text = "SFCtoST";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
