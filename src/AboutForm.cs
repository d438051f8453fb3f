/*
 * Builds a fixed-size modal box with a name, a version line, a credit line and one button. The
 * title and button text are read from I18n only when the form is constructed, so a later language
 * change does not relabel a box that is already open.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ScopeViewApp
{
    internal sealed class AboutForm : Form
    {
        public AboutForm()
        {
            Text = I18n.T("about_title");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(340, 150);

            var name = new Label { Text = "Scope View", AutoSize = true, Location = new Point(20, 18) };
            name.Font = new Font(Font.FontFamily, 14F, FontStyle.Bold);
            var version = new Label { Text = "v1.0.0.1732", AutoSize = true, Location = new Point(22, 52) };
            var credit = new Label { Text = "Provided by @XX0AAA , Source from @XX0BBB", AutoSize = true, Location = new Point(22, 76) };
            credit.ForeColor = Color.FromArgb(40, 80, 140);
            var ok = new Button { Text = I18n.T("ok"), DialogResult = DialogResult.OK, Location = new Point(245, 110) };

            Controls.Add(name);
            Controls.Add(version);
            Controls.Add(credit);
            Controls.Add(ok);
            // Enter and Esc both press the same button, and its DialogResult of OK closes the
            // dialog.
            AcceptButton = ok;
            CancelButton = ok;
        }
    }
}
