/*
 * Builds a small fixed-size dialog centered on screen, with a message label and an OK button.
 * Because the button carries DialogResult.OK and is the AcceptButton, clicking it or pressing
 * Enter ends a ShowDialog call with OK.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ElviZa
{
    public class MessageBoxShows : Form
    {
        public MessageBoxShows(string message, string title)
        {
            Text = title;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(360, 130);
            Label label = new Label { Text = message, Location = new Point(12, 12), Size = new Size(336, 70) };
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(273, 95) };
            Controls.Add(label);
            Controls.Add(ok);
            AcceptButton = ok;
        }
    }
}
