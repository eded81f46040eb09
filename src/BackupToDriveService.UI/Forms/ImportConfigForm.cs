/*
 * Shows a modal dialog that summarizes a configuration package and collects the user's import
 * choices: which parts to import, whether existing jobs are kept or replaced, and the passphrase
 * if the package is encrypted. The constructor reads the envelope once to set the default and
 * enabled state of each option, builds the layout and wires the handlers. The import button
 * returns OK, but its Click handler runs checks first and resets DialogResult to None on any
 * failure, which keeps the dialog open. After an OK close the caller reads ImportJobs,
 * ImportSettings, Mode and Passphrase.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using BackupToDriveService.Core.Transfer;

namespace BackupToDriveService.UI.Forms;

/// <summary>
/// Bir yapılandırma paketini ne şekilde içe aktaracağını soran pencere.
/// Kullanıcı paketteki şeylerden hangilerini almak istediğini, mevcut
/// görevlerin silinip silinmemesi gerektiğini buradan belirler.
/// </summary>
public class ImportConfigForm : Form
{
    /// <summary>
    /// Its initial Checked and Enabled state come from the package's job count in the constructor,
    /// not from this initializer.
    /// </summary>
    private readonly CheckBox _jobsCheck =
        new() { Text = "Görevleri içe aktar", AutoSize = true };

    private readonly CheckBox _settingsCheck =
        new() { Text = "Genel ayarları içe aktar", AutoSize = true };

    /// <summary>
    /// Starts checked, so Mode is Append unless the user picks replace. Both radios sit in the same
    /// panel, which makes them mutually exclusive.
    /// </summary>
    private readonly RadioButton _appendRadio =
        new() { Text = "Mevcut görevlere ekle", Checked = true, AutoSize = true };

    private readonly RadioButton _replaceRadio =
        new() { Text = "Mevcut görevlerin TAMAMINI sil, paketi yükle", AutoSize = true };

    /// <summary>
    /// Added to the layout only for encrypted packages. Otherwise it stays empty, so Passphrase
    /// returns null.
    /// </summary>
    private readonly TextBox _passphrase =
        new() { UseSystemPasswordChar = true, Width = 260 };

    /// <summary>
    /// Its text is set only by UpdateWarning. It is empty while appending, so the red line takes no
    /// visible text.
    /// </summary>
    private readonly Label _replaceWarning = new()
    { AutoSize = true, ForeColor = UiTheme.Red };

    /// <summary>
    /// Kept so OnOkClicked can require a passphrase when the package is encrypted.
    /// </summary>
    private readonly ConfigPackageEnvelope _envelope;

    /// <summary>Görevler içe aktarılsın mı?</summary>
    public bool ImportJobs => _jobsCheck.Checked;

    /// <summary>Genel ayarlar içe aktarılsın mı?</summary>
    public bool ImportSettings => _settingsCheck.Checked;

    /// <summary>Mevcut görevlere ekle / tümünü değiştir.</summary>
    public ImportMode Mode =>
        _replaceRadio.Checked ? ImportMode.Replace : ImportMode.Append;

    /// <summary>Paket parolası — parola korumalı değilse null.</summary>
    public string? Passphrase =>
        _passphrase.TextLength > 0 ? _passphrase.Text : null;

    public ImportConfigForm(ConfigPackageEnvelope envelope)
    {
        _envelope = envelope;

        AutoScaleMode = AutoScaleMode.Dpi;
        Text                = "İçe Aktar";
        ClientSize          = new Size(600, 480);
        StartPosition       = FormStartPosition.CenterParent;
        FormBorderStyle     = FormBorderStyle.FixedDialog;
        MaximizeBox = false; MinimizeBox = false;
        BackColor           = UiTheme.BgLight;
        Font                = new Font("Segoe UI", 9F);

        // Pakette hiç görev yoksa o seçenek devre dışı — işaretlenemez.
        _jobsCheck.Checked  = envelope.JobCount > 0;
        // With zero jobs the box is unchecked and locked. If the package also has no global
        // settings, both boxes stay unchecked, and every OK click then fails the first check in
        // OnOkClicked.
        _jobsCheck.Enabled  = envelope.JobCount > 0;
        _settingsCheck.Checked = envelope.IncludesGlobalSettings;
        _settingsCheck.Enabled = envelope.IncludesGlobalSettings;

        // ── İçerik ────────────────────────────────────────────────
        var content = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, AutoSize = true,
            ColumnCount = 1,
            Padding = new Padding(UiTheme.Scale(this, 16))
        };
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        content.Controls.Add(SectionTitle("Paket bilgileri"));
        content.Controls.Add(new Label
        {
            Text = BuildSummary(envelope),
            AutoSize = true,
            MaximumSize = new Size(UiTheme.Scale(this, 540), 0),
            ForeColor = UiTheme.MutedText
        });

        // Parola korumalıysa parolayı al
        if (envelope.Encrypted)
        {
            // A two-column row with the caption label first and the passphrase box second.
            var passRow = new TableLayoutPanel
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                Margin = new Padding(0, UiTheme.Scale(this, 10), 0, 0)
            };
            passRow.Controls.Add(new Label
            {
                Text   = "Paket parolası:", AutoSize = true,
                Margin = new Padding(0, UiTheme.Scale(this, 6), UiTheme.Scale(this, 10), 0)
            });
            passRow.Controls.Add(_passphrase);
            content.Controls.Add(passRow);
        }

        content.Controls.Add(SectionTitle("Neler alınsın?"));
        content.Controls.Add(_jobsCheck);
        content.Controls.Add(_settingsCheck);

        content.Controls.Add(SectionTitle("Mevcut görevler ne olsun?"));
        content.Controls.Add(_appendRadio);
        content.Controls.Add(_replaceRadio);
        // A maximum height of 0 with AutoSize lets the warning wrap at 540 scaled pixels instead
        // of widening the form.
        _replaceWarning.MaximumSize = new Size(UiTheme.Scale(this, 540), 0);
        _replaceWarning.Margin = new Padding(UiTheme.Scale(this, 20), UiTheme.Scale(this, 2), 0, 0);
        content.Controls.Add(_replaceWarning);

        content.Controls.Add(new Label
        {
            Text = "Genel ayarlar içe aktarılırsa mevcut ayarların üzerine " +
                  "yazılır. Google Drive yetkilendirmesi pakete dahil olmadığı " +
                  "için Drive bağlantısının yeniden yetkilendirilmesi gerekebilir.",
            AutoSize = true,
            MaximumSize = new Size(UiTheme.Scale(this, 540), 0),
            ForeColor = UiTheme.MutedText,
            Margin = new Padding(0, UiTheme.Scale(this, 14), 0, 0)
        });

        // ── Alt düğmeler ──────────────────────────────────────────
        var importBtn = MakeDialogButton("İçe Aktar", DialogResult.OK);
        var cancelBtn = MakeDialogButton("Vazgeç",    DialogResult.Cancel);
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.RightToLeft, WrapContents = false,
            Padding = new Padding(UiTheme.Scale(this, 12)),
            BackColor = UiTheme.BgLight
        };
        // The flow runs right to left, so Cancel, added first, is rightmost and Import sits to its
        // left.
        buttons.Controls.Add(cancelBtn);
        buttons.Controls.Add(importBtn);

        Controls.Add(content);
        Controls.Add(buttons);

        // Enter presses Import, which runs the same checks, and Esc presses Cancel.
        AcceptButton = importBtn;
        CancelButton = cancelBtn;

        // CheckedChanged fires on both check and uncheck, so switching back to append clears the
        // warning.
        _replaceRadio.CheckedChanged += (_, _) => UpdateWarning();
        importBtn.Click += OnOkClicked;
        // Sets the warning for the starting state, which is append, so the text starts empty.
        UpdateWarning();
    }

    /// <summary>
    /// Builds one label-and-value line per envelope field, joined with newlines. A blank source
    /// machine shows "-", and the UTC export time is converted to local time as day.month.year
    /// hour:minute, for example 05.03.2024 14:30.
    /// </summary>
    private static string BuildSummary(ConfigPackageEnvelope envelope)
    {
        var lines = new List<string>
        {
            $"Kaynak bilgisayar : {(string.IsNullOrWhiteSpace(envelope.SourceMachine) ? "-" : envelope.SourceMachine)}",
            $"Oluşturulma       : {envelope.ExportedAtUtc.ToLocalTime():dd.MM.yyyy HH:mm}",
            $"Oluşturan sürüm   : v{envelope.ExportedByVersion}",
            $"Görev sayısı      : {envelope.JobCount}",
            $"Genel ayarlar     : {(envelope.IncludesGlobalSettings ? "var" : "yok")}",
            $"Şifreler          : {(envelope.IncludesSecrets ? "pakette var" : "pakette YOK")}",
            $"Koruma            : {(envelope.Encrypted ? "parola korumalı" : "şifresiz")}"
        };
        return string.Join(Environment.NewLine, lines);
    }

    private void UpdateWarning() =>
        _replaceWarning.Text = _replaceRadio.Checked
            ? "DİKKAT: Bu seçenek mevcut tüm görevleri siler. Geri alınamaz."
            : string.Empty;

    /// <summary>
    /// Düğme OK dönse bile pencere kapanmasın diye DialogResult burada
    /// sıfırlanıyor.
    /// </summary>
    private void OnOkClicked(object? sender, EventArgs e)
    {
        // The checks run in order: an empty selection, then a missing passphrase, then the replace
        // confirmation. The first failure stops the click with the dialog still open.
        if (!_jobsCheck.Checked && !_settingsCheck.Checked)
        {
            Warn("İçe aktarılacak bir şey seçilmedi."); return;
        }
        if (_envelope.Encrypted && _passphrase.TextLength == 0)
        {
            Warn("Bu paket parola korumalı. Lütfen parolayı girin."); return;
        }
        // The confirmation appears only when replace is chosen and jobs are being imported.
        // Replace with only settings selected passes without a prompt. The default button is No,
        // and any answer other than Yes keeps the dialog open.
        if (_replaceRadio.Checked && _jobsCheck.Checked &&
            MessageBox.Show(this,
                "Mevcut görevlerin TAMAMI silinecek ve yerine paketteki görevler konacak.\n\nDevam edilsin mi?",
                "İçe Aktar", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
            DialogResult = DialogResult.None;
        }
    }

    /// <summary>
    /// Shows the warning and then cancels the pending OK result, so the user can fix the input
    /// without reopening the dialog.
    /// </summary>
    private void Warn(string message)
    {
        MessageBox.Show(this, message, "İçe Aktar", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        DialogResult = DialogResult.None;
    }

    /// <summary>
    /// Creates a new bold heading label on each call, with scaled spacing of 12 above and 4 below.
    /// </summary>
    private Label SectionTitle(string text) => new()
    {
        Text = text, AutoSize = true,
        Font = new Font("Segoe UI", 10F, FontStyle.Bold),
        ForeColor = UiTheme.Navy,
        Margin = new Padding(0, UiTheme.Scale(this, 12), 0, UiTheme.Scale(this, 4))
    };

    /// <summary>
    /// Assigning DialogResult makes a click close the form with that result, unless a Click handler
    /// sets the form's DialogResult back to None.
    /// </summary>
    private Button MakeDialogButton(string text, DialogResult result) => new()
    {
        Text = text, DialogResult = result, AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        Padding = new Padding(UiTheme.Scale(this, 12), UiTheme.Scale(this, 4),
                              UiTheme.Scale(this, 12), UiTheme.Scale(this, 4)),
        Margin = new Padding(UiTheme.Scale(this, 6), 0, 0, 0)
    };
}
