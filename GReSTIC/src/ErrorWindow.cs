/*
 * Shows an error message in a read-only text box beside an icon, and gives control back to the
 * main window when it closes. The constructor shows the form without blocking. Every way of
 * closing, whether the OK button or the title bar, passes through the closing handler, which calls
 * ActivateAll.
 */
using System.ComponentModel;
using System.Windows.Forms;

namespace GReSTIC
{
    class ErrorWindow : Form
    {
        private readonly MainWindow mainWindow;
        private IContainer components;
        private PictureBox pictureBoxError;
        private Button buttonOk;
        private RichTextBox richTextBoxError;

        internal ErrorWindow(MainWindow mainWindow, string errorMessage)
        {
            this.mainWindow = mainWindow;
            InitializeComponent();
            richTextBoxError.Text = errorMessage;
            Visible = true;
        }

        private void ButtonOk_Click(object sender, System.EventArgs e)
        {
            Close();
        }

        private void ErrorWindow_FormClosing(object sender, FormClosingEventArgs e)
        {
            mainWindow.ActivateAll();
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ErrorWindow));
            pictureBoxError = new System.Windows.Forms.PictureBox();
            buttonOk = new System.Windows.Forms.Button();
            richTextBoxError = new System.Windows.Forms.RichTextBox();
            ((ISupportInitialize)(pictureBoxError)).BeginInit();
            SuspendLayout();

            pictureBoxError.BackgroundImage = (System.Drawing.Image)resources.GetObject("pictureBox1.BackgroundImage");
            pictureBoxError.BackgroundImageLayout = ImageLayout.Zoom;
            pictureBoxError.InitialImage = null;
            pictureBoxError.Location = new System.Drawing.Point(15, 14);
            pictureBoxError.Margin = new Padding(3, 2, 3, 2);
            pictureBoxError.Name = "pictureBox1";
            pictureBoxError.Size = new System.Drawing.Size(80, 74);
            pictureBoxError.TabIndex = 1;
            pictureBoxError.TabStop = false;

            buttonOk.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            buttonOk.Location = new System.Drawing.Point(508, 169);
            buttonOk.Margin = new Padding(4);
            buttonOk.Name = "buttonOk";
            buttonOk.Size = new System.Drawing.Size(100, 28);
            buttonOk.TabIndex = 2;
            buttonOk.Text = "OK";
            buttonOk.UseVisualStyleBackColor = true;
            buttonOk.Click += new System.EventHandler(ButtonOk_Click);

            richTextBoxError.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom)
                                                        | AnchorStyles.Left)
                                                       | AnchorStyles.Right)));
            richTextBoxError.Location = new System.Drawing.Point(101, 14);
            richTextBoxError.Margin = new Padding(4);
            richTextBoxError.Name = "richTextBoxError";
            richTextBoxError.ReadOnly = true;
            richTextBoxError.Size = new System.Drawing.Size(505, 147);
            richTextBoxError.TabIndex = 3;
            richTextBoxError.Text = "";

            AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(624, 206);
            Controls.Add(richTextBoxError);
            Controls.Add(buttonOk);
            Controls.Add(pictureBoxError);
            Margin = new Padding(3, 2, 3, 2);
            Name = "ErrorWindow";
            Text = "Error";
            FormClosing += new FormClosingEventHandler(ErrorWindow_FormClosing);
            ((ISupportInitialize)(pictureBoxError)).EndInit();
            ResumeLayout(false);
        }
    }
}
