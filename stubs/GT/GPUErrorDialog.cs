// Stand-in for the common front-end library's unsupported-GPU warning: the error's message,
// "do not show again", and Yes (continue) / No.
using System.Drawing;
using System.Windows.Forms;

namespace GT
{
    public class GPUErrorDialog : Form
    {
        public CheckBox checkBoxDoNotShowAgain;

        public GPUErrorDialog(ManagedException ex)
        {
            Text = "Unsupported GPU";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(420, 170);
            Label message = new Label
            {
                Text = ex.GetMsg() + "\n\nContinue anyway?",
                Location = new Point(12, 12),
                Size = new Size(396, 90),
            };
            checkBoxDoNotShowAgain = new CheckBox
            {
                Text = "Do not show this warning again",
                Location = new Point(12, 105),
                AutoSize = true,
            };
            Button yes = new Button { Text = "Yes", DialogResult = DialogResult.Yes, Location = new Point(252, 135) };
            Button no = new Button { Text = "No", DialogResult = DialogResult.No, Location = new Point(333, 135) };
            Controls.AddRange(new Control[] { message, checkBoxDoNotShowAgain, yes, no });
            AcceptButton = yes;
            CancelButton = no;
        }
    }
}
