/*
 * Offers a two-item language picker preset to the current setting. OK writes the chosen code into
 * I18n.Language, whose setter raises I18n.Changed only when the language differs, and then calls
 * AppSettings.Save. Cancel or Esc closes without touching either one.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ScopeViewApp
{
    /// <summary>
    /// The language choice. OK sets the language, which relabels every window, and saves it.
    /// </summary>
    internal sealed class SettingsForm : Form
    {
        /// <summary>
        /// The language codes are in the same order as the combo box items, so a selected index
        /// maps straight to a code.
        /// </summary>
        private static readonly string[] Languages = { "zh", "en" };

        private readonly ComboBox _languageBox = new ComboBox();
        private readonly Button _ok = new Button();

        public SettingsForm()
        {
            Text = I18n.T("settings_title");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(300, 110);

            var label = new Label { Text = I18n.T("language"), AutoSize = true, Location = new Point(16, 22) };
            _languageBox.DropDownStyle = ComboBoxStyle.DropDownList;
            _languageBox.Items.AddRange(new object[] { "中文", "English" });
            // I18n.Language is always "zh" or "en", so the index found here is 0 or 1 and never
            // -1.
            _languageBox.SelectedIndex = Array.IndexOf(Languages, I18n.Language);
            _languageBox.Location = new Point(110, 18);
            _languageBox.Width = 170;

            _ok.Text = I18n.T("ok");
            _ok.Location = new Point(110, 66);
            _ok.DialogResult = DialogResult.OK;
            _ok.Click += (_, __) =>
            {
                // Runs before the dialog closes with OK, and Enter comes through here as well
                // because this is the AcceptButton.
                I18n.Language = Languages[_languageBox.SelectedIndex];
                AppSettings.Save();
            };

            var cancel = new Button { Text = I18n.T("cancel"), Location = new Point(200, 66), DialogResult = DialogResult.Cancel };

            Controls.Add(label);
            Controls.Add(_languageBox);
            Controls.Add(_ok);
            Controls.Add(cancel);
            AcceptButton = _ok;
            CancelButton = cancel;
        }
    }
}
