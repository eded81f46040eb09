namespace BackupToDriveService.UI.Forms
{
    /// <summary>
    /// Yavaş bir çağrı sürerken kipsiz gösterilen "lütfen bekleyin" penceresi; çağrı bitince kapatılır.
    /// </summary>
    public class WaitingForm : Form
    {
        public WaitingForm(string message)
        {
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = "Lütfen bekleyin";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ControlBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            BackColor = UiTheme.BgLight;
            Controls.Add(new Label
            {
                Text = message,
                AutoSize = true,
                MaximumSize = new Size(UiTheme.Scale(this, 420), 0),
                Padding = new Padding(UiTheme.Scale(this, 20)),
                ForeColor = UiTheme.Navy
            });
        }
    }
}
