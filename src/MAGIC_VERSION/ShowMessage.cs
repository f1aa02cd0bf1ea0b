/*
 * Builds a small fixed-size result window entirely in the constructor, which creates the two
 * labels and the button, places them, then sizes the form and adds them. No event handler is
 * attached, because the button's DialogResult and the form's AcceptButton do all the closing. It
 * is meant to be shown with ShowDialog, which then returns DialogResult.OK.
 */
namespace MAGIC_VERSION
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// Result dialog of an update: Results in green when istrue, else red, the Reason under it,
    /// and one confirm button that closes it with DialogResult.OK.
    /// </summary>
    public class ShowMessage : Form
    {
        private Label lbResults;
        private Label lbReason;
        private Button btOK;

        public ShowMessage(string Results, string Reason, bool istrue)
        {
            this.lbResults = new Label();
            this.lbReason = new Label();
            this.btOK = new Button();

            this.lbResults.AutoSize = true;
            this.lbResults.Font = new Font("微软雅黑", 14F);
            this.lbResults.ForeColor = istrue ? Color.FromArgb(102, 255, 161) : Color.FromArgb(230, 57, 48);
            this.lbResults.Location = new Point(20, 20);
            this.lbResults.Name = "lbResults";
            this.lbResults.Text = Results;

            this.lbReason.AutoSize = true;
            this.lbReason.Font = new Font("微软雅黑", 9F);
            this.lbReason.ForeColor = Color.White;
            this.lbReason.Location = new Point(20, 60);
            this.lbReason.Name = "lbReason";
            this.lbReason.Text = Reason;

            // When the form is shown with ShowDialog, a button with a DialogResult closes it on
            // click. AcceptButton maps Enter to the same button, and the tests press it with
            // PerformClick.
            this.btOK.DialogResult = DialogResult.OK;
            this.btOK.Location = new Point(130, 95);
            this.btOK.Name = "btOK";
            this.btOK.Size = new Size(80, 28);
            this.btOK.Text = "确定";
            this.btOK.BackColor = Color.White;

            this.AcceptButton = this.btOK;
            this.BackColor = Color.FromArgb(64, 64, 64);
            this.ClientSize = new Size(340, 140);
            this.Controls.Add(this.lbResults);
            this.Controls.Add(this.lbReason);
            this.Controls.Add(this.btOK);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ShowMessage";
            // CenterParent takes effect only when the form has an owner, such as a parent passed
            // to ShowDialog.
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = Results;
        }
    }
}
