using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
namespace SFCtoST
{
    partial class FrmMain : System.Windows.Forms.Form
    {
        public delegate void dAffiche(string text, Color couleur);
        public delegate void dCreateColumn(string text);
        public delegate void dCreateColumnIO(string text);
        private IContainer components = null;
        private OpenFileDialog _inputFileDialog;
        private Button btnInputFile;
        private TextBox tbxInputFile;
        private Label labelSfcFile;
        private OpenFileDialog openFileDialog;
        private Button btnGenereST;
        internal ColumnHeader ColumnHeaderMessage;
        internal ListView LvExecution;
        private Label labelCodeSt;
        private RichTextBox txtCodeSt;
    }
}
