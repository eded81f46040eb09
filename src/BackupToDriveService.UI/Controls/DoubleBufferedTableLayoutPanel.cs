namespace BackupToDriveService.UI.Controls
{
    /// <summary>
    /// Kaydırılan ayar yığınlarında titremeyi önlemek için çift tamponlu çizim yapan TableLayoutPanel.
    /// </summary>
    public class DoubleBufferedTableLayoutPanel : TableLayoutPanel
    {
        public DoubleBufferedTableLayoutPanel()
        {
            DoubleBuffered = true;
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
        }
    }
}
