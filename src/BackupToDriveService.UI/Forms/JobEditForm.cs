/*
 * Provides a tabbed modal dialog that edits one BackupJob: its general settings and source
 * folders, the Google Drive and local destinations, schedule triggers, SQL service names, retry
 * and disk limits, and e-mail and SMS notifications. The constructor builds every tab from the
 * shared layout helpers and attaches the enable/disable handlers. It then calls LoadFromJob, which
 * copies the job into the controls and passes stored secrets through the SecretProtector's
 * Decrypt. Edits stay in the controls and in a cloned trigger list until TrySave validates them.
 * TrySave then writes everything back into the same Job instance, encrypting secrets again, and
 * closes with DialogResult.OK. Cancelling closes the dialog without writing anything to Job.
 */
using BackupToDriveService.Core.Config;
using BackupToDriveService.Core.Models;
using BackupToDriveService.Core.Scheduling;
using BackupToDriveService.Core.Services;
using BackupToDriveService.UI.Class;
using Microsoft.Extensions.Logging.Abstractions;
using System.IO;


namespace BackupToDriveService.UI.Forms
{
    /// <summary>
    /// The job passed to the constructor is edited in place, so after an OK result the caller's own
    /// object holds the changes.
    /// </summary>
    public class JobEditForm : Form
    {
        /// <summary>
        /// Passes the stored Drive client secret and SMTP password through Decrypt for display. It
        /// also decrypts the global client secret when browsing Drive, and encrypts the typed
        /// secrets again in TrySave.
        /// </summary>
        private readonly SecretProtector _protector;
        /// <summary>
        /// Read only here. It supplies the Drive credentials when the global account radio is
        /// chosen, and the initial auth method when the job has no Google override.
        /// </summary>
        private readonly GlobalSettings _globalSettings;

        /// <summary>
        /// The same instance the caller passed in; only TrySave assigns its properties.
        /// </summary>
        public BackupJob Job { get; }

        private readonly TextBox _nameBox = new() { Width = 320 };
        private readonly CheckBox _enabledCheck = new() { Text = "Görev etkin", Checked = true, AutoSize = true };

        /// <summary>
        /// MultiExtended lets several folders be selected together, so RemoveSelectedSourceFolders
        /// can drop them in one click.
        /// </summary>
        private readonly ListBox _sourceFoldersList = new() { SelectionMode = SelectionMode.MultiExtended };
        private readonly TextBox _prefixBox = new() { Width = 160 };

        private readonly CheckBox _useDriveCheck = new() { Text = "Google Drive'a yükle", AutoSize = true };
        private readonly RadioButton _driveGlobalRadio = new() { Text = "Global Google hesabını kullan", AutoSize = true, Checked = true };
        private readonly RadioButton _driveOverrideRadio = new() { Text = "Bu görev için ayrı hesap kullan", AutoSize = true };
        private readonly ComboBox _driveAuthMethodCombo = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
        private readonly TextBox _driveClientIdBox = new() { Width = 320 };
        private readonly TextBox _driveClientSecretBox = new() { Width = 320, UseSystemPasswordChar = true };
        private readonly TextBox _driveTokenPathBox = new() { Width = 260 };
        private readonly TextBox _driveServiceAccountPathBox = new() { Width = 260 };
        private readonly TextBox _driveFolderIdBox = new() { Width = 260 };
        private readonly NumericUpDown _retentionCount = new() { Minimum = 0, Maximum = 100000, Value = 10, Width = 110 };
        private readonly CheckBox _trashInsteadOfDeleteCheck = new() { Text = "Eskiyen yedekleri kalıcı silme, Drive çöp kutusuna taşı (30 gün geri alınabilir)", Checked = true, AutoSize = true };

        private readonly CheckBox _useLocalBackupCheck = new() { Text = "Lokal klasöre de paralel yedek al", AutoSize = true };
        private readonly TextBox _localBackupFolderBox = new() { Width = 320 };
        private readonly NumericUpDown _localRetentionCount = new() { Minimum = 0, Maximum = 100000, Value = 0, Width = 110 };

        /// <summary>
        /// Shows one Describe() line per trigger. Position i here matches position i in _triggers,
        /// because RefreshTriggerList rebuilds the whole list box after every change.
        /// </summary>
        private readonly ListBox _triggerList = new() { Width = 400, Height = 220 };
        /// <summary>
        /// Working copies of the job's triggers. The edit and delete handlers index this list with
        /// _triggerList.SelectedIndex, which relies on the two lists staying aligned.
        /// </summary>
        private readonly List<TriggerDefinition> _triggers = [];

        /// <summary>
        /// Holds plain service-name strings; their order on screen is the order saved into
        /// Job.SqlServiceNames.
        /// </summary>
        private readonly ListBox _sqlList = new() { Width = 300, Height = 160 };
        private readonly TextBox _sqlServiceNameBox = new() { Width = 200 };
        private readonly NumericUpDown _serviceTimeout = new() { Minimum = 5, Maximum = 3600, Value = 60, Width = 80 };
        private readonly TextBox _tempFolderBox = new() { Width = 320 };
        private readonly NumericUpDown _retryCount = new() { Minimum = 0, Maximum = 20, Value = 2, Width = 80 };
        private readonly NumericUpDown _retryDelay = new() { Minimum = 0, Maximum = 86400, Value = 300, Width = 110 };
        private readonly NumericUpDown _minDiskSpace = new() { Minimum = 0, Maximum = 100000, Value = 10, Width = 110 };

        private readonly CheckBox _notifySuccessCheck = new() { Text = "Başarılı olunca e-posta gönder", AutoSize = true };
        private readonly CheckBox _notifyFailureCheck = new() { Text = "Başarısız olunca e-posta gönder", AutoSize = true };
        private readonly RadioButton _emailGlobalRadio = new() { Text = "Global e-posta ayarlarını kullan", AutoSize = true, Checked = true };
        private readonly RadioButton _emailOverrideRadio = new() { Text = "Bu görev için ayrı SMTP kullan", AutoSize = true };
        private readonly TextBox _smtpHostBox = new() { Width = 220 };
        private readonly NumericUpDown _smtpPort = new() { Minimum = 1, Maximum = 65535, Value = 587, Width = 110 };
        private readonly CheckBox _smtpSslCheck = new() { Text = "SSL/TLS", AutoSize = true, Checked = true };
        private readonly TextBox _smtpUserBox = new() { Width = 220 };
        private readonly TextBox _smtpPasswordBox = new() { Width = 220, UseSystemPasswordChar = true };
        private readonly TextBox _smtpFromBox = new() { Width = 220 };
        /// <summary>
        /// Free text. TrySave splits it on commas and drops blank parts.
        /// </summary>
        private readonly TextBox _smtpToBox = new() { Width = 320, PlaceholderText = "virgülle ayrılmış birden fazla adres" };

        private readonly CheckBox _smsSuccessCheck = new() { Text = "Başarılı olunca SMS gönder", AutoSize = true };
        private readonly CheckBox _smsFailureCheck = new() { Text = "Başarısız olunca SMS gönder", AutoSize = true };

        /// <summary>
        /// isNew only selects the window title; loading and saving work the same for new and
        /// existing jobs.
        /// </summary>
        public JobEditForm(BackupJob job, GlobalSettings globalSettings, SecretProtector protector, bool isNew)
        {
            Job = job;
            _globalSettings = globalSettings;
            _protector = protector;
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = isNew ? "Yeni Yedekleme Görevi" : $"Görevi Düzenle - {job.Name}";
            Width = 780;
            Height = 970;
            MinimumSize = new Size(700, 550);
            StartPosition = FormStartPosition.CenterParent;
            FormStateStore.Attach(this, "JobEdit", rememberLocation: false);
            MinimizeBox = false;
            DoubleBuffered = true;
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);

            // Tabs are added in display order. Each Build method also places the shared field
            // controls into its page.
            var tabs = new TabControl { Dock = DockStyle.Fill };
            tabs.TabPages.Add(BuildGeneralTab());
            tabs.TabPages.Add(BuildDestinationTab());
            tabs.TabPages.Add(BuildScheduleTab());
            tabs.TabPages.Add(BuildSqlTab());
            tabs.TabPages.Add(BuildRetentionTab());
            tabs.TabPages.Add(BuildNotificationsTab());

            // Save has no DialogResult, so a failed validation in TrySave keeps the dialog open.
            // TrySave sets OK itself once the job is written.
            var saveButton = new Button { Text = "Kaydet", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(110, 0) };
            // Cancel carries DialogResult.Cancel and is also the form's CancelButton, so both the
            // button and Esc close the dialog without touching Job.
            var cancelButton = new Button { Text = "Vazgeç", DialogResult = DialogResult.Cancel, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(110, 0) };
            // With RightToLeft flow the first control added sits at the right edge. Cancel ends up
            // rightmost and Save to its left.
            var buttonPanel = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(10) };
            buttonPanel.Controls.Add(cancelButton);
            buttonPanel.Controls.Add(saveButton);
            saveButton.Click += (_, _) => TrySave();

            // Forces a layout pass and a full repaint of the newly shown page, so auto-sized
            // controls that were laid out while hidden are arranged and drawn correctly.
            tabs.Selected += (_, e) =>
            {
                e.TabPage?.PerformLayout();
                e.TabPage?.Invalidate(true);
            };
            // The Fill-docked tabs are added before the Bottom-docked button panel. WinForms docks
            // later-added controls first, so the panel claims the bottom strip and the tabs fill
            // only what remains above it.
            Controls.Add(tabs);
            Controls.Add(buttonPanel);
            CancelButton = cancelButton;

            // Only the global radio is watched. Both Drive radios share one container, so
            // selecting either one flips the global radio and fires this event in both directions.
            _driveGlobalRadio.CheckedChanged += (_, _) => UpdateDriveOverrideEnabled();
            _useDriveCheck.CheckedChanged += (_, _) => UpdateDriveEnabled();
            // The local folder box and the local retention count follow the local-backup checkbox
            // directly.
            _useLocalBackupCheck.CheckedChanged += (_, _) => _localBackupFolderBox.Enabled = _localRetentionCount.Enabled = _useLocalBackupCheck.Checked;
            // Same pattern as the Drive radios: both e-mail radios sit in one container, so
            // watching one covers every switch.
            _emailGlobalRadio.CheckedChanged += (_, _) => UpdateEmailOverrideEnabled();

            LoadFromJob();
        }

        /// <summary>
        /// Top docking keeps the auto-sized rows at their natural height instead of stretching them
        /// over the page.
        /// </summary>
        private TabPage BuildGeneralTab()
        {
            var page = new TabPage("Genel");
            var layout = NewLayout();
            layout.Dock = DockStyle.Top;
            AddRow(layout, "Görev adı:", _nameBox);
            AddFullRow(layout, _enabledCheck);
            AddRow(layout, "Kaynak klasörler:", BuildSourceFoldersRow());
            AddRow(layout, "Zip dosya öneki:", _prefixBox);
            page.Controls.Add(layout);
            return page;
        }

        /// <summary>
        /// Builds two bordered sections, Drive and local, inside a scrollable single-column stack
        /// so the long Drive section can scroll on small windows.
        /// </summary>
        private TabPage BuildDestinationTab()
        {
            var page = new TabPage("Hedef");

            var stack = NewScrollableStack();

            var driveContent = NewLayout();
            AddFullRow(driveContent, _useDriveCheck);
            AddFullRow(driveContent, _driveGlobalRadio);
            AddFullRow(driveContent, _driveOverrideRadio);
            // Item order matters. BrowseDriveFolder reads index 1 as "ServiceAccount" and any
            // other index as "OAuth", while LoadFromJob and TrySave match the item text against
            // the stored AuthMethod.
            _driveAuthMethodCombo.Items.AddRange(new object[] { "OAuth", "ServiceAccount" });
            AddRow(driveContent, "Kimlik yöntemi:", _driveAuthMethodCombo);
            AddRow(driveContent, "OAuth Client ID:", _driveClientIdBox);
            AddRow(driveContent, "OAuth Client Secret:", _driveClientSecretBox);
            var tokenRow = BrowseRow(_driveTokenPathBox, folder: true);
            AddRow(driveContent, "Token klasörü:", tokenRow);
            var saRow = BrowseRow(_driveServiceAccountPathBox, folder: false);
            AddRow(driveContent, "Service Account JSON:", saRow);
            var folderRow = new FlowLayoutPanel { AutoSize = true };
            folderRow.Controls.Add(_driveFolderIdBox);
            var driveBrowse = new Button { Text = "Drive'da Gözat...", AutoSize = true };
            driveBrowse.Click += (_, _) => BrowseDriveFolder();
            folderRow.Controls.Add(driveBrowse);
            AddRow(driveContent, "Hedef Drive klasörü:", folderRow);
            AddRow(driveContent, "Drive'da tutulacak yedek sayısı:", _retentionCount);
            _trashInsteadOfDeleteCheck.Margin = new Padding(3, 6, 3, 0);
            // An empty label keeps the checkbox in the control column, lined up under the
            // retention count.
            AddRow(driveContent, string.Empty, _trashInsteadOfDeleteCheck);
            AddRow(driveContent, string.Empty, new Label
            {
                Text = "Not: Çöp kutusundaki dosyalar 30 gün boyunca Drive depolama kotanızdan yer kaplamaya devam eder.\r\nYedekleri büyük olan görevlerde bu seçeneği kapatın.",
                AutoSize = true,
                ForeColor = Color.DimGray
            });
            var driveSection = CreateSection("Google Drive", driveContent);

            var localContent = NewLayout();
            AddFullRow(localContent, _useLocalBackupCheck);
            var localRow = BrowseRow(_localBackupFolderBox, folder: true);
            AddRow(localContent, "Lokal yedek klasörü:", localRow);
            AddRow(localContent, "Lokalde tutulacak yedek sayısı (0=sınırsız):", _localRetentionCount);
            var localSection = CreateSection("Lokal Paralel Yedek", localContent);

            AddStackItem(stack, driveSection);
            AddStackItem(stack, localSection);

            page.Controls.Add(stack);
            return page;
        }

        /// <summary>
        /// The Browse button either opens the folder picker (folder true) or a JSON file dialog.
        /// The chosen path replaces the box text only when the dialog returns OK.
        /// </summary>
        private FlowLayoutPanel BrowseRow(TextBox box, bool folder)
        {
            var row = new FlowLayoutPanel { AutoSize = true };
            row.Controls.Add(box);
            var browse = new Button { Text = "Gözat...", AutoSize = true };
            browse.Click += (_, _) =>
            {
                if (folder) BrowseFolder(box);
                else
                {
                    using var dialog = new OpenFileDialog { Filter = "JSON dosyası (*.json)|*.json|Tüm dosyalar (*.*)|*.*" };
                    if (dialog.ShowDialog(this) == DialogResult.OK) box.Text = dialog.FileName;
                }
            };
            row.Controls.Add(browse);
            return row;
        }

        /// <summary>
        /// Opens a Drive folder picker using the credentials the job would use right now. It uses
        /// the unsaved values typed in the override fields when the override radio is checked, and
        /// the global settings otherwise.
        /// </summary>
        private void BrowseDriveFolder()
        {
            var working = new WaitingForm("Google Drive'a bağlanılıyor...");

            try
            {
                // In override mode the client secret is taken as typed, in plain text. In global
                // mode the stored global secret is decrypted. A blank token path falls back to
                // AppPaths.JobOAuthTokenPath(Job.Id) for overrides and to
                // AppPaths.DefaultOAuthTokenPath for the global account.
                var settings = new GoogleDriveSettingsData
                {
                    AuthMethod = _driveAuthMethodCombo.SelectedIndex == 1 ? "ServiceAccount" : "OAuth",
                    OAuthClientId = _driveOverrideRadio.Checked ? _driveClientIdBox.Text.Trim() : _globalSettings.GoogleDrive.OAuthClientId,
                    OAuthClientSecret = _driveOverrideRadio.Checked
                        ? _driveClientSecretBox.Text
                        : _protector.Decrypt(_globalSettings.GoogleDrive.OAuthClientSecret),
                    OAuthTokenStorePath = _driveOverrideRadio.Checked
                        ? (string.IsNullOrWhiteSpace(_driveTokenPathBox.Text) ? AppPaths.JobOAuthTokenPath(Job.Id) : _driveTokenPathBox.Text.Trim())
                        : (string.IsNullOrWhiteSpace(_globalSettings.GoogleDrive.OAuthTokenStorePath) ? AppPaths.DefaultOAuthTokenPath : _globalSettings.GoogleDrive.OAuthTokenStorePath),
                    ServiceAccountKeyPath = _driveOverrideRadio.Checked ? _driveServiceAccountPathBox.Text.Trim() : _globalSettings.GoogleDrive.ServiceAccountKeyPath,
                    ApplicationName = "BackupToDriveService"
                };

                // The waiting form is shown first, and DoEvents lets it paint before the following
                // work blocks the UI thread.
                working.Show(this);
                Application.DoEvents();

                var driveService = new GoogleDriveService(NullLogger<GoogleDriveService>.Instance, settings);
                using var picker = new DriveFolderPickerForm(driveService);
                // The waiting form is closed before the picker opens, so it does not stay visible
                // behind or over the picker.
                working.Close();

                // The folder id box changes only when the picker returns OK; cancelling keeps the
                // previous id.
                if (picker.ShowDialog(this) == DialogResult.OK) _driveFolderIdBox.Text = picker.SelectedFolderId;
            }
            catch (Exception ex)
            {
                // The failure path also closes the waiting form. This covers exceptions thrown
                // while building the settings, before the form was ever shown.
                working.Close();
                MessageBox.Show(this, $"Drive'a bağlanılamadı: {ex.Message}", "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// The Drive checkbox switches the radios, folder id, retention count and trash option
        /// together. It then defers to UpdateDriveOverrideEnabled so the credential fields follow
        /// both conditions.
        /// </summary>
        private void UpdateDriveEnabled()
        {
            var on = _useDriveCheck.Checked;
            _driveGlobalRadio.Enabled = _driveOverrideRadio.Enabled = _driveFolderIdBox.Enabled = _retentionCount.Enabled = _trashInsteadOfDeleteCheck.Enabled = on;
            UpdateDriveOverrideEnabled();
        }

        /// <summary>
        /// Credential fields are editable only when Drive is on and the override radio is selected.
        /// With Drive on and the global radio chosen they stay disabled; with Drive off all of them
        /// are disabled whichever radio is set.
        /// </summary>
        private void UpdateDriveOverrideEnabled()
        {
            var on = _useDriveCheck.Checked && _driveOverrideRadio.Checked;
            _driveAuthMethodCombo.Enabled = _driveClientIdBox.Enabled = _driveClientSecretBox.Enabled = _driveTokenPathBox.Enabled = _driveServiceAccountPathBox.Enabled = on;
        }

        /// <summary>
        /// Only the radio decides this. The success/failure notification checkboxes stay enabled in
        /// every state.
        /// </summary>
        private void UpdateEmailOverrideEnabled()
        {
            var on = _emailOverrideRadio.Checked;
            _smtpHostBox.Enabled = _smtpPort.Enabled = _smtpSslCheck.Enabled = _smtpUserBox.Enabled = _smtpPasswordBox.Enabled = _smtpFromBox.Enabled = _smtpToBox.Enabled = on;
        }

        private TabPage BuildScheduleTab()
        {
            var page = new TabPage("Zamanlama");
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(8) };
            layout.Controls.Add(_triggerList, 0, 0);

            var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
            var addButton = new Button { Text = "Ekle...", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(100, 0), Margin = new Padding(3, 3, 3, 6) };
            var editButton = new Button { Text = "Düzenle...", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(100, 0), Margin = new Padding(3, 3, 3, 6) };
            var delButton = new Button { Text = "Sil", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(100, 0), Margin = new Padding(3, 3, 3, 6) };

            // A null argument opens the trigger dialog for a new trigger. Its Result is appended
            // only on OK, then the list box is rebuilt to keep the indexes aligned.
            addButton.Click += (_, _) =>
            {
                using var form = new TriggerEditForm(null);
                if (form.ShowDialog(this) == DialogResult.OK) { _triggers.Add(form.Result); RefreshTriggerList(); }
            };
            editButton.Click += (_, _) =>
            {
                if (_triggerList.SelectedIndex < 0) return;
                // The dialog receives the working copy from _triggers, not the job's own trigger,
                // and its Result replaces that entry at the same index.
                using var form = new TriggerEditForm(_triggers[_triggerList.SelectedIndex]);
                if (form.ShowDialog(this) == DialogResult.OK) { _triggers[_triggerList.SelectedIndex] = form.Result; RefreshTriggerList(); }
            };
            // Does nothing without a selection. After the rebuild the list box has no selection,
            // so a second click removes nothing.
            delButton.Click += (_, _) =>
            {
                if (_triggerList.SelectedIndex < 0) return;
                _triggers.RemoveAt(_triggerList.SelectedIndex);
                RefreshTriggerList();
            };

            buttons.Controls.Add(addButton);
            buttons.Controls.Add(editButton);
            buttons.Controls.Add(delButton);
            layout.Controls.Add(buttons, 1, 0);

            page.Controls.Add(layout);
            return page;
        }

        /// <summary>
        /// Clears and refills the list box from _triggers, so list box index i always describes
        /// _triggers[i].
        /// </summary>
        private void RefreshTriggerList()
        {
            _triggerList.Items.Clear();
            foreach (var trigger in _triggers) _triggerList.Items.Add(trigger.Describe());
        }

        private TabPage BuildSqlTab()
        {
            var page = new TabPage("SQL Servisleri");
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(8) };
            layout.Controls.Add(_sqlList, 0, 0);
            // The list spans four rows of the two-column layout, next to the column of buttons.
            layout.SetRowSpan(_sqlList, 4);

            var listButtons = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
            _sqlServiceNameBox.Margin = new Padding(3, 3, 3, 6);
            listButtons.Controls.Add(_sqlServiceNameBox);
            var addButton = new Button { Text = "Ekle", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(160, 0), Margin = new Padding(3, 3, 3, 6) };
            var removeButton = new Button { Text = "Çıkar", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(160, 0), Margin = new Padding(3, 3, 3, 6) };
            var detectButton = new Button { Text = "Sistemde Algıla...", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(160, 0), Margin = new Padding(3, 3, 3, 6) };
            var upButton = new Button { Text = "Yukarı ⬆", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(160, 0), Margin = new Padding(3, 3, 3, 6) };
            var downButton = new Button { Text = "Aşağı ⬇", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(160, 0), Margin = new Padding(3, 3, 3, 6) };

            addButton.Click += (_, _) =>
            {
                // Blank input is ignored. The trimmed name is appended at the end and the box is
                // cleared for the next entry.
                if (!string.IsNullOrWhiteSpace(_sqlServiceNameBox.Text))
                {
                    _sqlList.Items.Add(_sqlServiceNameBox.Text.Trim());
                    _sqlServiceNameBox.Clear();
                }
            };
            removeButton.Click += (_, _) =>
            {
                if (_sqlList.SelectedIndex >= 0) _sqlList.Items.RemoveAt(_sqlList.SelectedIndex);
            };
            upButton.Click += (_, _) => MoveSqlItem(-1);
            downButton.Click += (_, _) => MoveSqlItem(1);
            detectButton.Click += (_, _) => DetectSqlServices();

            listButtons.Controls.Add(addButton);
            listButtons.Controls.Add(removeButton);
            listButtons.Controls.Add(detectButton);
            listButtons.Controls.Add(upButton);
            listButtons.Controls.Add(downButton);
            layout.Controls.Add(listButtons, 1, 0);

            var bottomRow = NewLayout();
            AddRow(bottomRow, "Servis kontrol zaman aşımı (sn):", _serviceTimeout);
            layout.Controls.Add(bottomRow, 0, 1);

            page.Controls.Add(layout);
            return page;
        }

        /// <summary>
        /// Moves the selected entry by delta positions. Example: index 2 with delta -1 gives target
        /// 1, so the item is removed at 2 and inserted at 1. With no selection (index -1), or a
        /// target outside 0..Count-1 such as moving the first item up, nothing happens.
        /// </summary>
        private void MoveSqlItem(int delta)
        {
            var index = _sqlList.SelectedIndex;
            var target = index + delta;
            if (index < 0 || target < 0 || target >= _sqlList.Items.Count) return;

            var item = _sqlList.Items[index];
            _sqlList.Items.RemoveAt(index);
            _sqlList.Items.Insert(target, item);
            // Reselecting the moved item lets repeated clicks keep moving the same entry.
            _sqlList.SelectedIndex = target;
        }

        /// <summary>
        /// Shows the services found on the system in a checkable list and adds the checked ones. An
        /// empty result only shows an information box.
        /// </summary>
        private void DetectSqlServices()
        {
            var found = SqlServiceController.DetectSqlServices();

            if (found.Count == 0)
            {
                MessageBox.Show(this, "Sistemde adında \"SQL\" geçen bir Windows servisi bulunamadı.", "Sonuç", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using var dialog = new Form
            {
                Text = "Algılanan SQL Servisleri",
                AutoScaleMode = AutoScaleMode.Dpi,
                ClientSize = new Size(420, 360),
                StartPosition = FormStartPosition.CenterParent
            };

            var list = new CheckedListBox { Dock = DockStyle.Fill };
            // Rows are added in the same order as found, so each checked row's index also indexes
            // found directly.
            foreach (var (serviceName, displayName, state) in found) list.Items.Add((object)$"{serviceName}  ({displayName}) - {state}");

            var addSelected = new Button { Text = "Seçilenleri Ekle", Dock = DockStyle.Bottom, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(0, 6, 0, 6) };
            addSelected.Click += (_, _) =>
            {
                for (var i = 0; i < list.CheckedIndices.Count; i++)
                {
                    var index = list.CheckedIndices[i];
                    // Only the service name is added, not the display text. Items.Contains
                    // compares strings exactly, including case, so names already listed are
                    // skipped.
                    var (serviceName, _, _) = found[index];
                    if (!_sqlList.Items.Contains(serviceName)) _sqlList.Items.Add(serviceName);
                }
                // Setting DialogResult closes the modal dialog. Closing it with the window button
                // instead adds nothing.
                dialog.DialogResult = DialogResult.OK;
            };

            dialog.Controls.Add(list);
            dialog.Controls.Add(addSelected);
            FormStateStore.Attach(dialog, "SqlServicePicker", rememberLocation: false);
            // The using declaration disposes the dialog once ShowDialog returns.
            dialog.ShowDialog(this);
        }

        private TabPage BuildRetentionTab()
        {
            var page = new TabPage("Saklama ve Yeniden Deneme");
            var layout = NewLayout();
            layout.Dock = DockStyle.Top;

            // Same folder-and-Browse pattern as BrowseRow, built by hand here.
            var tempRow = new FlowLayoutPanel { AutoSize = true };
            tempRow.Controls.Add(_tempFolderBox);
            var tempBrowse = new Button { Text = "Gözat...", AutoSize = true };
            tempBrowse.Click += (_, _) => BrowseFolder(_tempFolderBox);
            tempRow.Controls.Add(tempBrowse);

            AddRow(layout, "Geçici çalışma klasörü:", tempRow);
            AddRow(layout, "Başarısız olursa kaç kez tekrar denensin:", _retryCount);
            AddRow(layout, "Denemeler arası bekleme (sn):", _retryDelay);
            AddRow(layout, "Minimum boş disk alanı (GB):", _minDiskSpace);

            page.Controls.Add(layout);
            return page;
        }

        private TabPage BuildNotificationsTab()
        {
            var page = new TabPage("Bildirimler");
            // Holds the e-mail and SMS sections; both sections' checkboxes are saved independently
            // in TrySave.
            var stack = NewScrollableStack();

            var emailContent = NewLayout();
            AddFullRow(emailContent, _notifySuccessCheck);
            AddFullRow(emailContent, _notifyFailureCheck);
            AddFullRow(emailContent, _emailGlobalRadio);
            AddFullRow(emailContent, _emailOverrideRadio);
            AddRow(emailContent, "SMTP sunucu:", _smtpHostBox);
            AddRow(emailContent, "Port:", _smtpPort);
            AddFullRow(emailContent, _smtpSslCheck);
            AddRow(emailContent, "Kullanıcı adı:", _smtpUserBox);
            AddRow(emailContent, "Şifre:", _smtpPasswordBox);
            AddRow(emailContent, "Gönderen adres:", _smtpFromBox);
            AddRow(emailContent, "Alıcı(lar):", _smtpToBox);
            var emailSection = CreateSection("E-posta", emailContent);

            var smsContent = NewLayout();
            AddFullRow(smsContent, _smsSuccessCheck);
            AddFullRow(smsContent, _smsFailureCheck);
            var smsSection = CreateSection("SMS (sağlayıcı Global Ayarlar'da tanımlanır)", smsContent);

            AddStackItem(stack, emailSection);
            AddStackItem(stack, smsSection);

            page.Controls.Add(stack);
            return page;
        }

        /// <summary>
        /// Two-column auto-sizing grid used for label/control rows. It starts with no rows; AddRow
        /// and AddFullRow append them one at a time.
        /// </summary>
        private static TableLayoutPanel NewLayout() => new()
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 2,
            Padding = new Padding(8)
        };

        /// <summary>
        /// Single column at 100% width with AutoScroll, so stacked sections take the full width and
        /// scroll vertically when taller than the page.
        /// </summary>
        private static TableLayoutPanel NewScrollableStack()
        {
            var panel = new Controls.DoubleBufferedTableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                AutoScroll = true,
                Padding = new Padding(6)
            };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Repaints the panel and all its children on every scroll so the moved content is
            // redrawn.
            panel.Scroll += (_, _) => panel.Invalidate(true);
            return panel;
        }

        /// <summary>
        /// Wraps content in a bordered two-row panel: a bold title in row 0 and the content in row
        /// 1, both sized to fit.
        /// </summary>
        private static Control CreateSection(string title, Control content)
        {
            var section = new TableLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 2,
                BorderStyle = BorderStyle.FixedSingle,
                Padding = new Padding(10),
                CellBorderStyle = TableLayoutPanelCellBorderStyle.None
            };
            section.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            section.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var titleLabel = new Label
            {
                Text = title,
                AutoSize = true,
                Font = new Font(section.Font, FontStyle.Bold),
                Margin = new Padding(0, 0, 0, 10)
            };
            // Top docking with zero margin lets the content span the section's width under the
            // title.
            content.Dock = DockStyle.Top;
            content.Margin = new Padding(0);

            section.Controls.Add(titleLabel, 0, 0);
            section.Controls.Add(content, 0, 1);
            return section;
        }

        /// <summary>
        /// Appends the control as a new auto-sized row at the bottom of the stack, with a 10-pixel
        /// gap below it.
        /// </summary>
        private static void AddStackItem(TableLayoutPanel stack, Control control)
        {
            control.Dock = DockStyle.Top;
            control.Margin = new Padding(0, 0, 0, 10);
            stack.RowCount++;
            stack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            stack.Controls.Add(control, 0, stack.RowCount - 1);
        }

        /// <summary>
        /// RowCount is raised before adding, so the new row's index is RowCount - 1. On a fresh
        /// layout the first call fills row 0 and the third fills row 2. The label goes in column 0
        /// and the control in column 1, and the label's top padding of 6 moves its text down to
        /// line up with the control beside it.
        /// </summary>
        private static void AddRow(TableLayoutPanel layout, string label, Control control)
        {
            layout.RowCount++;
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.Controls.Add(new Label { Text = label, AutoSize = true, Padding = new Padding(0, 6, 8, 0) }, 0, layout.RowCount - 1);
            layout.Controls.Add(control, 1, layout.RowCount - 1);
        }

        /// <summary>
        /// Same row bookkeeping as AddRow, but the control spans both columns, for checkboxes and
        /// radios that need no label.
        /// </summary>
        private static void AddFullRow(TableLayoutPanel layout, Control control)
        {
            layout.RowCount++;
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.Controls.Add(control, 0, layout.RowCount - 1);
            layout.SetColumnSpan(control, 2);
        }

        private Control BuildSourceFoldersRow()
        {
            var row = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };

            // Base sizes of 320 by 78 are passed through UiTheme.Scale with this form before being
            // applied.
            _sourceFoldersList.Width = UiTheme.Scale(this, 320);
            _sourceFoldersList.Height = UiTheme.Scale(this, 78);
            row.Controls.Add(_sourceFoldersList);

            var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };

            var addButton = new Button { Text = "Ekle...", AutoSize = true };
            addButton.Click += (_, _) => AddSourceFolder();
            buttons.Controls.Add(addButton);

            var removeButton = new Button { Text = "Kaldır", AutoSize = true };
            removeButton.Click += (_, _) => RemoveSelectedSourceFolders();
            buttons.Controls.Add(removeButton);

            row.Controls.Add(buttons);
            return row;
        }

        /// <summary>
        /// Adds folders from the multi-folder picker and reports any that were already listed.
        /// Trimmed blank paths are skipped, and comparisons ignore case.
        /// </summary>
        private void AddSourceFolder()
        {
            string[] chosen;
            // Tek seferde birden çok klasör seçmek için çoklu klasör seçim
            // penceresini açar. Pencere açılamazsa tek klasörlük standart
            // dialoga düşer.
            try
            {
                chosen = Interop.MultiFolderPicker.Pick(Handle, "Yedeklenecek klasörleri seçin (birden çok seçebilirsiniz)");
            }
            catch (Exception ex)
            {
                using var dialog = new FolderBrowserDialog
                {
                    Description = $"Çoklu seçim penceresi açılamadı, tek klasör seçilebilir. ({ex.Message})"
                };
                // Cancelling the fallback dialog yields an empty array, so the loop below adds
                // nothing and no message appears.
                chosen = dialog.ShowDialog(this) == DialogResult.OK ? new[] { dialog.SelectedPath } : Array.Empty<string>();
            }

            // New paths are also added to this snapshot, so a folder picked twice in one batch is
            // counted once and then reported as a duplicate. Example: with "C:\Data" listed,
            // picking "c:\data" and "D:\X" adds only "D:\X" and reports "c:\data".
            var existing = _sourceFoldersList.Items.Cast<string>().ToList();
            var duplicates = new List<string>();
            var added = 0;

            foreach (var path in chosen.Select(p => p.Trim()).Where(p => p.Length > 0))
            {
                if (existing.Any(e => string.Equals(e, path, StringComparison.OrdinalIgnoreCase)))
                {
                    duplicates.Add(path);
                    continue;
                }

                _sourceFoldersList.Items.Add(path);
                existing.Add(path);
                added++;
            }

            // The message appears only when something was skipped; a clean add stays silent.
            if (duplicates.Count > 0)
            {
                MessageBox.Show(this,
                    $"{added} klasör eklendi. Şunlar listede zaten vardı, atlandı:\n\n{string.Join("\n", duplicates)}",
                    "Yinelenen klasör", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Removes from the highest selected index down, so each removal leaves the lower selected
        /// indexes valid. Example: with rows 1 and 3 selected, row 3 goes first and then row 1.
        /// Going upward, removing 1 would shift the old row 3 to row 2.
        /// </summary>
        private void RemoveSelectedSourceFolders()
        {
            for (var index = _sourceFoldersList.SelectedIndices.Count - 1; index >= 0; index--)
                _sourceFoldersList.Items.RemoveAt(_sourceFoldersList.SelectedIndices[index]);
        }

        /// <summary>
        /// The picker starts at the current text only if that directory exists, and the box changes
        /// only on OK.
        /// </summary>
        private void BrowseFolder(TextBox target)
        {
            using var dialog = new FolderBrowserDialog { SelectedPath = Directory.Exists(target.Text) ? target.Text : string.Empty };
            if (dialog.ShowDialog(this) == DialogResult.OK) target.Text = dialog.SelectedPath;
        }

        /// <summary>
        /// Copies the job into the controls. Numbers go straight into NumericUpDown.Value, so each
        /// stored value must lie within its control's Minimum and Maximum (for example RetryCount 0
        /// to 20, ServiceControlTimeoutSeconds 5 to 3600). NumericUpDown throws
        /// ArgumentOutOfRangeException for values outside that range.
        /// </summary>
        private void LoadFromJob()
        {
            _nameBox.Text = Job.Name;
            _enabledCheck.Checked = Job.Enabled;

            _sourceFoldersList.Items.Clear();
            foreach (var folder in Job.SourceFolders) _sourceFoldersList.Items.Add(folder);
            _prefixBox.Text = Job.BackupFilePrefix;
            _tempFolderBox.Text = Job.TempFolder;

            // Drive counts as in use when the job has a folder id or its own Google settings; a
            // job with neither opens with Drive unchecked.
            _useDriveCheck.Checked = !string.IsNullOrWhiteSpace(Job.DriveFolderId) || Job.GoogleOverride is not null;
            _driveFolderIdBox.Text = Job.DriveFolderId;
            _retentionCount.Value = Job.RetentionCount;
            _trashInsteadOfDeleteCheck.Checked = Job.MoveDeletedBackupsToTrash;
            if (Job.GoogleOverride is not null)
            {
                _driveOverrideRadio.Checked = true;
                // The stored AuthMethod text is matched against the combo items "OAuth" and
                // "ServiceAccount".
                _driveAuthMethodCombo.SelectedItem = Job.GoogleOverride.AuthMethod;
                _driveClientIdBox.Text = Job.GoogleOverride.OAuthClientId;
                _driveClientSecretBox.Text = _protector.Decrypt(Job.GoogleOverride.OAuthClientSecret);
                _driveTokenPathBox.Text = Job.GoogleOverride.OAuthTokenStorePath;
                _driveServiceAccountPathBox.Text = Job.GoogleOverride.ServiceAccountKeyPath;
            }
            else
            {
                _driveGlobalRadio.Checked = true;
                _driveAuthMethodCombo.SelectedItem = _globalSettings.GoogleDrive.AuthMethod;
            }
            // When no item matches the stored method, the combo falls back to the first item,
            // "OAuth".
            if (_driveAuthMethodCombo.SelectedIndex < 0) _driveAuthMethodCombo.SelectedIndex = 0;

            _useLocalBackupCheck.Checked = !string.IsNullOrWhiteSpace(Job.LocalBackupFolder);
            _localBackupFolderBox.Text = Job.LocalBackupFolder;
            _localRetentionCount.Value = Job.LocalRetentionCount;

            _triggers.Clear();
            // Triggers are cloned, so the dialog edits copies. Job.Triggers stays unchanged unless
            // TrySave runs.
            _triggers.AddRange(Job.Triggers.Select(CloneTrigger));
            RefreshTriggerList();

            _sqlList.Items.Clear();
            foreach (var name in Job.SqlServiceNames) _sqlList.Items.Add(name);
            _serviceTimeout.Value = Job.ServiceControlTimeoutSeconds;
            _retryCount.Value = Job.RetryCount;
            _retryDelay.Value = Job.RetryDelaySeconds;
            _minDiskSpace.Value = Job.MinimumFreeDiskSpaceGB;

            _notifySuccessCheck.Checked = Job.NotifyOnSuccess;
            _notifyFailureCheck.Checked = Job.NotifyOnFailure;
            _smsSuccessCheck.Checked = Job.SmsNotifyOnSuccess;
            _smsFailureCheck.Checked = Job.SmsNotifyOnFailure;
            if (Job.EmailOverride is not null)
            {
                _emailOverrideRadio.Checked = true;
                _smtpHostBox.Text = Job.EmailOverride.SmtpHost;
                _smtpPort.Value = Job.EmailOverride.SmtpPort;
                _smtpSslCheck.Checked = Job.EmailOverride.UseSsl;
                _smtpUserBox.Text = Job.EmailOverride.Username;
                _smtpPasswordBox.Text = _protector.Decrypt(Job.EmailOverride.Password);
                _smtpFromBox.Text = Job.EmailOverride.FromAddress;
                // Addresses are joined with ", ", which the comma split in TrySave turns back into
                // the same list.
                _smtpToBox.Text = string.Join(", ", Job.EmailOverride.ToAddresses);
            }
            else _emailGlobalRadio.Checked = true;

            // Setting a checkbox or radio to the value it already has fires no CheckedChanged. For
            // example, the global radio starts checked and Drive starts unchecked, so these calls
            // apply the enabled states explicitly.
            UpdateDriveEnabled();
            UpdateEmailOverrideEnabled();
            _localBackupFolderBox.Enabled = _localRetentionCount.Enabled = _useLocalBackupCheck.Checked;
        }

        /// <summary>
        /// Checks, in this order, that the name is not blank, that there is at least one source
        /// folder and that there is at least one usable destination. The first failure shows a
        /// warning and returns with Job untouched. Only then are all fields written to Job and the
        /// dialog closed with OK.
        /// </summary>
        private void TrySave()
        {
            if (string.IsNullOrWhiteSpace(_nameBox.Text))
            {
                MessageBox.Show(this, "Görev adı boş olamaz.", "Eksik bilgi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (_sourceFoldersList.Items.Count == 0)
            {
                MessageBox.Show(this, "En az bir kaynak klasör eklenmelidir.", "Eksik bilgi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // A destination counts only when its checkbox is on and its folder is non-blank.
            // Example: Drive checked with an empty folder id and local unchecked leaves both
            // false, so the save is refused.
            var driveActive = _useDriveCheck.Checked && !string.IsNullOrWhiteSpace(_driveFolderIdBox.Text);
            var localActive = _useLocalBackupCheck.Checked && !string.IsNullOrWhiteSpace(_localBackupFolderBox.Text);
            if (!driveActive && !localActive)
            {
                MessageBox.Show(this, "Google Drive hedefi girilmediyse, lokal yedek klasörü ZORUNLUDUR (en az bir hedef gerekir).", "Hedef eksik", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            Job.Name = _nameBox.Text.Trim();
            Job.Enabled = _enabledCheck.Checked;
            Job.SourceFolders = _sourceFoldersList.Items.Cast<string>().ToList();
            // A blank prefix is stored as "Backup".
            Job.BackupFilePrefix = string.IsNullOrWhiteSpace(_prefixBox.Text) ? "Backup" : _prefixBox.Text.Trim();
            Job.TempFolder = _tempFolderBox.Text.Trim();

            // Unchecking Drive clears the stored folder id. The retention count and trash option
            // are saved either way.
            Job.DriveFolderId = _useDriveCheck.Checked ? _driveFolderIdBox.Text.Trim() : string.Empty;
            Job.RetentionCount = (int)_retentionCount.Value;
            Job.MoveDeletedBackupsToTrash = _trashInsteadOfDeleteCheck.Checked;
            // An override is stored only when Drive is on and the override radio is chosen;
            // otherwise it is set to null and the global account applies. The typed secret is
            // encrypted before storing, and a blank token path becomes the per-job path from
            // Job.Id, the same fallback BrowseDriveFolder uses.
            Job.GoogleOverride = _useDriveCheck.Checked && _driveOverrideRadio.Checked
                ? new GoogleDriveSettingsData
                {
                    AuthMethod = _driveAuthMethodCombo.SelectedItem?.ToString() ?? "OAuth",
                    OAuthClientId = _driveClientIdBox.Text.Trim(),
                    OAuthClientSecret = _protector.Encrypt(_driveClientSecretBox.Text),
                    OAuthTokenStorePath = string.IsNullOrWhiteSpace(_driveTokenPathBox.Text)
                        ? AppPaths.JobOAuthTokenPath(Job.Id)
                        : _driveTokenPathBox.Text.Trim(),
                    ServiceAccountKeyPath = _driveServiceAccountPathBox.Text.Trim(),
                    ApplicationName = "BackupToDriveService"
                }
                : null;

            // Unchecking the local backup stores an empty folder; the local retention count is
            // saved regardless.
            Job.LocalBackupFolder = _useLocalBackupCheck.Checked ? _localBackupFolderBox.Text.Trim() : string.Empty;
            Job.LocalRetentionCount = (int)_localRetentionCount.Value;

            // Job receives a new list holding the working trigger copies.
            Job.Triggers = _triggers.ToList();
            Job.SqlServiceNames = _sqlList.Items.Cast<string>().ToList();
            Job.ServiceControlTimeoutSeconds = (int)_serviceTimeout.Value;
            Job.RetryCount = (int)_retryCount.Value;
            Job.RetryDelaySeconds = (int)_retryDelay.Value;
            Job.MinimumFreeDiskSpaceGB = (int)_minDiskSpace.Value;

            Job.NotifyOnSuccess = _notifySuccessCheck.Checked;
            Job.NotifyOnFailure = _notifyFailureCheck.Checked;
            Job.SmsNotifyOnSuccess = _smsSuccessCheck.Checked;
            Job.SmsNotifyOnFailure = _smsFailureCheck.Checked;
            // With the global radio chosen the job's SMTP override is dropped (null). Otherwise a
            // new override is built with Enabled true and the password encrypted. Recipients are
            // split on commas, trimmed, and stripped of blanks, so "a@x, ,b@y" becomes two
            // addresses.
            Job.EmailOverride = _emailOverrideRadio.Checked
                ? new EmailSettingsData
                {
                    Enabled = true,
                    SmtpHost = _smtpHostBox.Text.Trim(),
                    SmtpPort = (int)_smtpPort.Value,
                    UseSsl = _smtpSslCheck.Checked,
                    Username = _smtpUserBox.Text.Trim(),
                    Password = _protector.Encrypt(_smtpPasswordBox.Text),
                    FromAddress = _smtpFromBox.Text.Trim(),
                    FromName = "Backup Servisi",
                    ToAddresses = _smtpToBox.Text.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList()
                }
                : null;

            // OK is set only after every field has been written, so a caller checking for OK sees
            // the updated Job.
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Builds a new TriggerDefinition carrying each property listed here, so changes made to
        /// the copy through TriggerEditForm do not reach the job's original trigger.
        /// </summary>
        private static TriggerDefinition CloneTrigger(TriggerDefinition t) => new()
        {
            Id = t.Id,
            Kind = t.Kind,
            DayOfWeek = t.DayOfWeek,
            TimeOfDay = t.TimeOfDay,
            IntervalPeriod = t.IntervalPeriod,
            WindowStart = t.WindowStart,
            WindowEnd = t.WindowEnd,
            DayOfMonth = t.DayOfMonth,
            LastDayOfMonth = t.LastDayOfMonth,
            OneTimeAt = t.OneTimeAt,
            OneTimeFired = t.OneTimeFired
        };
    }
}
