/*
 * Shows the options held by the main window's Option. On Save it sends the two check boxes to
 * Option and the language choice to Language, then refreshes the main window's texts if the
 * language changed. Its own texts are set once, in the language current when it opens.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using LanguageClass;

namespace GReSTIC
{
    /// <summary>
    /// The options: the language, split grafcets and trigger functions. Save applies them, Cancel
    /// leaves them as they were.
    /// </summary>
    internal class OptionWindow : Form
    {
        private readonly MainWindow mainWindow;
        private readonly Label lblLanguage = new Label();
        internal readonly ComboBox LanguageChoice = new ComboBox();
        internal readonly CheckBox SplitGrafcet = new CheckBox(), EdgeFunctions = new CheckBox();
        internal readonly Button Save = new Button(), Cancel = new Button();

        internal OptionWindow(MainWindow mainWindow)
        {
            this.mainWindow = mainWindow;
            ClientSize = new Size(360, 170);
            lblLanguage.SetBounds(10, 14, 120, 20);
            LanguageChoice.SetBounds(140, 10, 200, 24);
            SplitGrafcet.SetBounds(10, 45, 330, 24);
            EdgeFunctions.SetBounds(10, 75, 330, 24);
            Save.SetBounds(10, 125, 120, 30);
            Cancel.SetBounds(140, 125, 120, 30);
            Controls.AddRange(new Control[] { lblLanguage, LanguageChoice, SplitGrafcet, EdgeFunctions, Save, Cancel });
            LanguageChoice.DropDownStyle = ComboBoxStyle.DropDownList;
            LanguageChoice.Items.AddRange(new object[] { "English", "Français" });
            // Index 1 is French and 0 is English, the order of the items above; Apply compares the
            // choice with the same test.
            LanguageChoice.SelectedIndex = Language.CurrentLanguage is French ? 1 : 0;
            SplitGrafcet.Checked = (bool)mainWindow.Option.Configuration[Option.OptionList.SplitGrafcet];
            EdgeFunctions.Checked = (bool)mainWindow.Option.Configuration[Option.OptionList.EdgeFunctions];

            Text = Language.CurrentLanguage.ToString(TextEnum.MWOption);
            lblLanguage.Text = Language.CurrentLanguage.ToString(TextEnum.OptWLanguage);
            SplitGrafcet.Text = Language.CurrentLanguage.ToString(TextEnum.OptWSplitGrafcet);
            EdgeFunctions.Text = Language.CurrentLanguage.ToString(TextEnum.OptWEdge);
            Save.Text = Language.CurrentLanguage.ToString(TextEnum.OptWSave);
            Cancel.Text = Language.CurrentLanguage.ToString(TextEnum.OptWCancel);
            Save.Click += (sender, e) => Apply();
            Cancel.Click += (sender, e) => Close();
        }

        /// <summary>
        /// The options that changed are named in the main window's messages.
        /// </summary>
        private void Apply()
        {
            // ShowUpdate runs before Update, so it still compares against the old values. Any
            // changed option other than SplitGrafcet is reported with the EdgeFunctions label,
            // since these are the only two. The messages are written before the language switch,
            // so they use the labels of the old language.
            Dictionary<Option.OptionList, object> options = new Dictionary<Option.OptionList, object>
            {
                { Option.OptionList.SplitGrafcet, SplitGrafcet.Checked },
                { Option.OptionList.EdgeFunctions, EdgeFunctions.Checked }
            };
            foreach (Option.OptionList changed in mainWindow.Option.ShowUpdate(options))
                mainWindow.Display(Language.CurrentLanguage.ToString(TextEnum.Settings) + " : " + (changed == Option.OptionList.SplitGrafcet ? SplitGrafcet.Text : EdgeFunctions.Text));
            mainWindow.Option.Update(options);
            // A new language object is made only when the choice differs from the current one, so
            // saving without changing it keeps the same instance and skips the refresh.
            if ((LanguageChoice.SelectedIndex == 1) != (Language.CurrentLanguage is French))
            {
                Language.CurrentLanguage = LanguageChoice.SelectedIndex == 1 ? new French() : new English();
                mainWindow.UpdateLanguage();
            }
            Close();
        }
    }
}
