using BackupToDriveService.Core.Services;

namespace BackupToDriveService.UI.Class
{
    /// <summary>
    /// Google Drive'da hedef klasör seçme penceresi: "Drive'ım" kökünden başlayıp alt klasörlere
    /// iner; seçilen klasörün kimliği <see cref="SelectedFolderId"/> ile alınır.
    /// </summary>
    public class DriveFolderPickerForm : Form
    {
        private readonly GoogleDriveService _driveService;
        private readonly TreeView _tree = new() { Dock = DockStyle.Fill, HideSelection = false };
        private readonly Label _statusLabel = new() { Dock = DockStyle.Bottom, ForeColor = Color.DimGray, Padding = new Padding(6) };
        private readonly Button _okButton = new() { Text = "Seç", DialogResult = DialogResult.OK, AutoSize = true, Enabled = false };

        public string SelectedFolderId { get; private set; } = string.Empty;

        public DriveFolderPickerForm(GoogleDriveService driveService)
        {
            _driveService = driveService;
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = "Google Drive Klasörü Seç";
            ClientSize = new Size(460, 520);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;

            var cancelButton = new Button { Text = "Vazgeç", DialogResult = DialogResult.Cancel, AutoSize = true };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
            buttons.Controls.Add(cancelButton);
            buttons.Controls.Add(_okButton);
            Controls.Add(_tree);
            Controls.Add(_statusLabel);
            Controls.Add(buttons);
            AcceptButton = _okButton;
            CancelButton = cancelButton;

            // Klasörün alt düzeyi ilk açılışta getirilir; o zamana dek yer tutucu bir düğüm durur.
            var root = new TreeNode("Drive'ım") { Tag = "root" };
            root.Nodes.Add(new TreeNode("Yükleniyor..."));
            _tree.Nodes.Add(root);
            _tree.BeforeExpand += async (_, e) => await LoadChildrenAsync(e.Node);
            // Yalnızca klasör düğümleri (Tag'de kimlik) seçilebilir; "Yükleniyor..." yer tutucusu seçilemez.
            _tree.AfterSelect += (_, e) =>
            {
                SelectedFolderId = e.Node.Tag as string ?? string.Empty;
                _okButton.Enabled = e.Node.Tag is string;
            };
            // Uzun durum satırı (ör. hata iletisi) pencere genişliğinde alt satırlara kayar, kesilmez.
            EventHandler fitStatus = (_, _) => _statusLabel.Height = _statusLabel.GetPreferredSize(new Size(ClientSize.Width, 0)).Height;
            _statusLabel.TextChanged += fitStatus;
            Resize += fitStatus;
            Shown += (_, _) => root.Expand();
        }

        private async Task LoadChildrenAsync(TreeNode node)
        {
            if (node.Nodes.Count != 1 || node.Nodes[0].Tag is not null)
            {
                return;
            }

            _statusLabel.Text = "Klasörler alınıyor...";
            try
            {
                var folders = await _driveService.ListFoldersAsync((string)node.Tag, CancellationToken.None);
                node.Nodes.Clear();
                foreach (var (id, name) in folders)
                {
                    var child = new TreeNode(name) { Tag = id };
                    child.Nodes.Add(new TreeNode("Yükleniyor..."));
                    node.Nodes.Add(child);
                }
                _statusLabel.Text = folders.Count == 0 ? "Bu klasörde alt klasör yok." : string.Empty;
            }
            catch (Exception ex)
            {
                node.Nodes.Clear();
                _statusLabel.Text = "Klasörler alınamadı: " + ex.Message;
                _statusLabel.ForeColor = Color.Firebrick;
            }
        }
    }
}
