/*
 * Shows a small fixed-size dialog with the assembly's name in bold, its version below, and an OK
 * button that closes it.
 */
namespace BrataTor
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// The tray menu's About screen: the program's name and version.
    /// </summary>
    public class AboutBox : Form
    {
        public AboutBox()
        {
            Text = "Info über BrataTor";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(300, 120);

            // Name and version come from the assembly that defines the form's runtime type, so
            // they follow the build's metadata.
            Label name = new Label { Name = "name", Text = GetType().Assembly.GetName().Name, Location = new Point(20, 20), AutoSize = true, Font = new Font(Font, FontStyle.Bold) };
            Label version = new Label { Name = "version", Text = "Version " + GetType().Assembly.GetName().Version, Location = new Point(20, 45), AutoSize = true };
            Button ok = new Button { Text = "OK", Location = new Point(205, 80), DialogResult = DialogResult.OK };
            // Close also ends the box when it is shown with Show, since a button's DialogResult
            // only ends a dialog shown with ShowDialog; AcceptButton lets Enter press OK.
            ok.Click += (sender, e) => Close();
            AcceptButton = ok;
            Controls.AddRange(new Control[] { name, version, ok });
        }
    }
}
