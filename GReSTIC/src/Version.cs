/*
 * Fills three combo boxes with the versions of automation and simulation software found on the
 * local machine. The Control Expert and Factory I/O entries come from GetVersion, which reads
 * display names and versions from the 32-bit uninstall view of the registry. The CoDeSys entries
 * come from the GetCodesys helpers, which scan folder names under c:\Program Files. All probing
 * happens once, in the constructor, so the lists show the machine as it was when the form was
 * created.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;


namespace GReSTIC
{
    public class Version : Form
    {
        private IContainer components;
        private Label labelFactoryIo;
        private ComboBox comboBoxFactoryIo;
        private Label labelCodeSys;
        private ComboBox comboBoxCodeSys;
        private Label labelControlExpert;
        private ComboBox comboBoxControlExpert;

        public Version()
        {
            InitializeComponent();
            // Both product names are queried, and each adds one item; a name missing from the
            // registry adds an empty-string item.
            comboBoxControlExpert.Items.AddRange(new object[] { GetVersion("Unity Pro") });
            comboBoxControlExpert.Items.AddRange(new object[] { GetVersion("EcoStruxure Control Expert") });

            // The probes run in ascending version order, and each deeper check is reached only
            // when the check above it returned a non-null value.
            if (GetCodesys14() != null)
            {
                comboBoxCodeSys.Items.AddRange(new object[] { GetCodesys14() });
                if(GetCodesys142() != null)
                {
                    comboBoxCodeSys.Items.AddRange(new object[] { GetCodesys142() });
                    if (GetCodesys15() != null)
                    {
                        comboBoxCodeSys.Items.AddRange(new object[] { GetCodesys15() });
                        if (GetCodesys16() != null)
                        {
                            comboBoxCodeSys.Items.AddRange(new object[] { GetCodesys16() });
                            if (GetCodesys17() != null)
                            {
                                comboBoxCodeSys.Items.AddRange(new object[] { GetCodesys17() });
                                if (GetCodesys172() != null)
                                {
                                    comboBoxCodeSys.Items.AddRange(new object[] { GetCodesys172() });
                                    if (GetCodesys173() != null)
                                    {
                                        comboBoxCodeSys.Items.AddRange(new object[] { GetCodesys173() });
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Added whatever the chain above did; it matches any folder starting with "CODESYS ",
            // so it can repeat a version that is already listed.
            comboBoxCodeSys.Items.AddRange(new object[] { GetCodesyslast() });

            comboBoxFactoryIo.Items.AddRange(new object[] { GetVersion("Factory I/O") });

            // These strings go into the editable text part of each combo box and show as prompts
            // until an item is picked; they are fixed French text, not taken from the language
            // tables.
            comboBoxControlExpert.Text = "Version d'Unity Pro : ";
            comboBoxCodeSys.Text = "Version de CoDeSys : ";
            comboBoxFactoryIo.Text = "Version de Factory I/O : ";
        }


        /// <summary>
        /// Returns "DisplayName : DisplayVersion" for the first uninstall entry whose DisplayName
        /// exactly equals nameToApp (case-sensitive), or an empty string when none matches; for
        /// example, an entry named "Factory I/O" with version v gives "Factory I/O : v".
        /// </summary>
        private static string GetVersion(string nameToApp)
        {
            string list = "";
            RegistryKey rk = Registry.LocalMachine;
            // Only the Wow6432Node view is read, which on 64-bit Windows holds the entries of
            // 32-bit installers; programs registered only in the native view are not found.
            string uninstallKey = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
            // A machine without this view lists nothing.
            RegistryKey uninstall = rk.OpenSubKey(uninstallKey);
            if (uninstall == null) return list;
            // The subkey names are copied out before the key is closed, and each subkey is then
            // reopened by its full path.
            string[] subkeys = uninstall.GetSubKeyNames();
            uninstall.Close();

            for (int i = 0; i < subkeys.Length; i++)
            {
                string name = subkeys[i];
                RegistryKey sk = rk.OpenSubKey(uninstallKey + @"\" + name);
                // An entry without a DisplayName gives null, which never equals nameToApp, so that
                // entry is skipped.
                string DisplayName = (string)sk.GetValue("DisplayName");
                if (DisplayName == nameToApp)
                {
                    string DisplayVersion = (string)sk.GetValue("DisplayVersion");
                    // Closed on both the match path and the no-match path, so no key handle stays
                    // open when the loop breaks early.
                    sk.Close();
                    list = DisplayName + " : " + DisplayVersion;
                    break;
                }
                sk.Close();
            }

            return list;
        }

        private static string GetCodesys14()
        {
            string codesys = "CODESYS 3.5.14.1";
            string lastDirCodesys = "";
            string[] listDirCodesys = Directory.GetDirectories(@"c:\Program Files\", codesys + "*.*");

            // Each pass overwrites the result, so when several folders match, only the one listed
            // last is kept; the listing order comes from the file system and is not sorted here.
            for (int i = 0; i < listDirCodesys.Length; i++)
            {
                lastDirCodesys = listDirCodesys[i].Replace("Program Files", "").Replace("c:", "").Replace(@"\", "");
            }
            return lastDirCodesys;
        }
        private static string GetCodesys142()
        {
            string codesys = "CODESYS 3.5.14.2";
            string lastDirCodesys = "";
            string[] listDirCodesys = Directory.GetDirectories(@"c:\Program Files\", codesys + "*.*");

            for (int i = 0; i < listDirCodesys.Length; i++)
            {
                lastDirCodesys = listDirCodesys[i].Replace("Program Files", "").Replace("c:", "").Replace(@"\", "");
            }
            return lastDirCodesys;
        }

        private static string GetCodesys15()
        {
            string codesys = "CODESYS 3.5.15";
            string lastDirCodesys = "";
            string[] listDirCodesys = Directory.GetDirectories(@"c:\Program Files\", codesys + "*.*");

            for (int i = 0; i < listDirCodesys.Length; i++)
            {
                lastDirCodesys = listDirCodesys[i].Replace("Program Files", "").Replace("c:", "").Replace(@"\", "");
            }
            return lastDirCodesys;
        }

        private static string GetCodesys16()
        {
            string codesys = "CODESYS 3.5.16";
            string lastDirCodesys = "";
            string[] listDirCodesys = Directory.GetDirectories(@"c:\Program Files\", codesys + "*.*");

            for (int i = 0; i < listDirCodesys.Length; i++)
            {
                lastDirCodesys = listDirCodesys[i].Replace("Program Files", "").Replace("c:", "").Replace(@"\", "");
            }
            return lastDirCodesys;
        }

        private static string GetCodesys17()
        {
            string codesys = "CODESYS 3.5.17.1";
            string lastDirCodesys = "";
            string[] listDirCodesys = Directory.GetDirectories(@"c:\Program Files\", codesys + "*.*");

            for (int i = 0; i < listDirCodesys.Length; i++)
            {
                lastDirCodesys = listDirCodesys[i].Replace("Program Files", "").Replace("c:", "").Replace(@"\", "");
            }
            return lastDirCodesys;
        }

        private static string GetCodesys172()
        {
            string codesys = "CODESYS 3.5.17.2";
            string lastDirCodesys = "";
            string[] listDirCodesys = Directory.GetDirectories(@"c:\Program Files\", codesys + "*.*");

            for (int i = 0; i < listDirCodesys.Length; i++)
            {
                lastDirCodesys = listDirCodesys[i].Replace("Program Files", "").Replace("c:", "").Replace(@"\", "");
            }
            return lastDirCodesys;
        }

        private static string GetCodesys173()
        {
            string codesys = "CODESYS 3.5.17.3";
            string lastDirCodesys = "";
            string[] listDirCodesys = Directory.GetDirectories(@"c:\Program Files\", codesys + "*.*");

            for (int i = 0; i < listDirCodesys.Length; i++)
            {
                lastDirCodesys = listDirCodesys[i].Replace("Program Files", "").Replace("c:", "").Replace(@"\", "");
            }
            return lastDirCodesys;
        }

        private static string GetCodesyslast()
        {
            // The trailing space means a folder named just CODESYS does not match, while every
            // versioned install does.
            string codesys = "CODESYS ";
            string lastDirCodesys = "";
            string[] listDirCodesys = Directory.GetDirectories(@"c:\Program Files\", codesys + "*.*");

            for (int i = 0; i < listDirCodesys.Length; i++)
            {
                lastDirCodesys = listDirCodesys[i].Replace("Program Files", "").Replace("c:", "").Replace(@"\", "");
            }
            return lastDirCodesys;
        }

        private void comboBoxCodeSys_SelectedIndexChanged(object sender, EventArgs e)
        {

        }

        private void comboBoxControlExpert_SelectedIndexChanged(object sender, EventArgs e)
        {

        }

        private void comboBoxFactoryIo_SelectedIndexChanged(object sender, EventArgs e)
        {

        }

        private void labelCodeSys_Click(object sender, EventArgs e)
        {

        }

        private void labelFactoryIo_Click(object sender, EventArgs e)
        {

        }

        private void labelControlExpert_Click(object sender, EventArgs e)
        {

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
            this.labelFactoryIo = new System.Windows.Forms.Label();
            this.comboBoxFactoryIo = new System.Windows.Forms.ComboBox();
            this.labelCodeSys = new System.Windows.Forms.Label();
            this.comboBoxCodeSys = new System.Windows.Forms.ComboBox();
            this.labelControlExpert = new System.Windows.Forms.Label();
            this.comboBoxControlExpert = new System.Windows.Forms.ComboBox();
            this.SuspendLayout();
            // 
            // labelFactoryIo
            // 
            this.labelFactoryIo.AutoSize = true;
            this.labelFactoryIo.Location = new System.Drawing.Point(89, 237);
            this.labelFactoryIo.Name = "label3";
            this.labelFactoryIo.Size = new System.Drawing.Size(61, 13);
            this.labelFactoryIo.TabIndex = 19;
            this.labelFactoryIo.Text = "Factory I/O";
            this.labelFactoryIo.Click += new System.EventHandler(this.labelFactoryIo_Click);
            // 
            // comboBoxFactoryIo
            // 
            this.comboBoxFactoryIo.FormattingEnabled = true;
            this.comboBoxFactoryIo.Location = new System.Drawing.Point(175, 234);
            this.comboBoxFactoryIo.Name = "comboBox3";
            this.comboBoxFactoryIo.Size = new System.Drawing.Size(301, 21);
            this.comboBoxFactoryIo.TabIndex = 18;
            this.comboBoxFactoryIo.SelectedIndexChanged += new System.EventHandler(this.comboBoxFactoryIo_SelectedIndexChanged);
            // 
            // labelCodeSys
            // 
            this.labelCodeSys.AutoSize = true;
            this.labelCodeSys.Location = new System.Drawing.Point(89, 158);
            this.labelCodeSys.Name = "label2";
            this.labelCodeSys.Size = new System.Drawing.Size(51, 13);
            this.labelCodeSys.TabIndex = 17;
            this.labelCodeSys.Text = "CoDeSys";
            this.labelCodeSys.Click += new System.EventHandler(this.labelCodeSys_Click);
            // 
            // comboBoxCodeSys
            // 
            this.comboBoxCodeSys.FormattingEnabled = true;
            this.comboBoxCodeSys.Location = new System.Drawing.Point(175, 155);
            this.comboBoxCodeSys.Name = "comboBox2";
            this.comboBoxCodeSys.Size = new System.Drawing.Size(301, 21);
            this.comboBoxCodeSys.TabIndex = 16;
            this.comboBoxCodeSys.SelectedIndexChanged += new System.EventHandler(this.comboBoxCodeSys_SelectedIndexChanged);
            // 
            // labelControlExpert
            // 
            this.labelControlExpert.AutoSize = true;
            this.labelControlExpert.Location = new System.Drawing.Point(89, 79);
            this.labelControlExpert.Name = "label1";
            this.labelControlExpert.Size = new System.Drawing.Size(66, 13);
            this.labelControlExpert.TabIndex = 15;
            this.labelControlExpert.Text = "Unity Pro XL";
            this.labelControlExpert.Click += new System.EventHandler(this.labelControlExpert_Click);
            // 
            // comboBoxControlExpert
            // 
            this.comboBoxControlExpert.FormattingEnabled = true;
            this.comboBoxControlExpert.Location = new System.Drawing.Point(175, 76);
            this.comboBoxControlExpert.Name = "comboBox1";
            this.comboBoxControlExpert.Size = new System.Drawing.Size(301, 21);
            this.comboBoxControlExpert.TabIndex = 14;
            this.comboBoxControlExpert.SelectedIndexChanged += new System.EventHandler(this.comboBoxControlExpert_SelectedIndexChanged);
            // 
            // Version
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.ClientSize = new System.Drawing.Size(604, 320);
            this.Controls.Add(this.labelFactoryIo);
            this.Controls.Add(this.comboBoxFactoryIo);
            this.Controls.Add(this.labelCodeSys);
            this.Controls.Add(this.comboBoxCodeSys);
            this.Controls.Add(this.labelControlExpert);
            this.Controls.Add(this.comboBoxControlExpert);
            this.Name = "Version";
            this.Text = "Version";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
