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
        private OpenFileDialog _openFileDialog1;
        private Button btnInputFile;
        private TextBox tbxInputFile;
        private Label label1;
        private OpenFileDialog openFileDialog;
        private Button btnGenereST;
        internal ColumnHeader ColumnHeader1;
        internal ListView LvExecution;
        private Label label2;
        private RichTextBox txtCodeSt;
    }
}
