/*
 * Edits a copy of the application-wide settings in a tabbed dialog: Google Drive sign-in, SMTP
 * e-mail, SMS through Twilio or a generic HTTP webhook, notification templates, per-task defaults
 * and update checking. The constructor deep-copies the incoming GlobalSettings with a JSON round
 * trip and builds every control and tab page. Only then does it call LoadFromSettings to copy that
 * copy's values into the controls. Save reads the controls back into the copy, passing the three
 * secret fields through the protector's Encrypt, then closes with OK. The Drive, e-mail and SMS
 * test buttons build settings objects straight from the current fields, so unsaved edits can be
 * tried before saving.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using BackupToDriveService.Core.Config;
using BackupToDriveService.Core.Models;
using BackupToDriveService.Core.Services;
using BackupToDriveService.UI.Controls;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v3;
using Google.Apis.Util.Store;
using Microsoft.Extensions.Logging.Abstractions;

namespace BackupToDriveService.UI.Forms;

/// <summary>Uygulama çapındaki ayarlar: Google Drive kimlik doğrulama, e-posta ve SMS bildirimleri.</summary>
public class GlobalSettingsForm : Form
{
    /// <summary>
    /// Used in pairs: LoadFromSettings passes the stored OAuth client secret, SMTP password and
    /// Twilio auth token through Decrypt before showing them, and Save passes the box text through
    /// Encrypt, so those three fields in Settings hold Encrypt output.
    /// </summary>
    private readonly SecretProtector _protector;

    // Google Drive
    private readonly ComboBox _authMethodCombo;
    private readonly TextBox _clientIdBox;
    private readonly TextBox _clientSecretBox;
    private readonly TextBox _tokenPathBox;
    private readonly TextBox _serviceAccountPathBox;
    private readonly TextBox _appNameBox;
    /// <summary>
    /// Shared by AuthorizeAsync and TestConnectionAsync; each call overwrites both its text and its
    /// colour, green on success and firebrick on failure.
    /// </summary>
    private readonly Label _driveStatusLabel;

    // E-posta
    private readonly TextBox _smtpHostBox;
    private readonly NumericUpDown _smtpPort;
    private readonly CheckBox _smtpSslCheck;
    private readonly TextBox _smtpUserBox;
    private readonly TextBox _smtpPasswordBox;
    private readonly TextBox _smtpFromBox;
    private readonly TextBox _smtpFromNameBox;
    private readonly TextBox _smtpToBox;
    private readonly CheckBox _emailEnabledCheck;

    // SMS
    private readonly CheckBox _smsEnabledCheck;
    private readonly ComboBox _smsProviderCombo;
    private readonly TextBox _twilioSidBox;
    private readonly TextBox _twilioTokenBox;
    private readonly TextBox _twilioFromBox;
    private readonly TextBox _webhookUrlBox;
    private readonly ComboBox _webhookMethodCombo;
    private readonly TextBox _webhookContentTypeBox;
    private readonly TextBox _webhookBodyBox;
    private readonly TextBox _webhookHeadersBox;
    private readonly TextBox _smsToBox;

    // Şablonlar
    private readonly TextBox _tplSuccessSubject;
    private readonly TextBox _tplSuccessBody;
    private readonly TextBox _tplFailureSubject;
    private readonly TextBox _tplFailureBody;
    private readonly TextBox _tplDiskSubject;
    private readonly TextBox _tplDiskBody;
    private readonly TextBox _tplSmsSuccess;
    private readonly TextBox _tplSmsFailure;
    private readonly TextBox _tplSmsDisk;

    // Varsayılanlar
    private readonly NumericUpDown _defRetention;
    private readonly NumericUpDown _defLocalRetention;
    private readonly NumericUpDown _defMinDisk;
    private readonly NumericUpDown _defRetryCount;
    private readonly NumericUpDown _defRetryDelay;

    // Güncelleme
    private readonly CheckBox _updateCheckEnabled;
    private readonly CheckBox _updateAutoInstall;
    private readonly NumericUpDown _updateIntervalHours;
    private readonly TextBox _updateManifestUrl;

    /// <summary>
    /// The working copy made by Clone; only Save writes to it, so after a Cancel it still holds the
    /// values passed in, and callers should read it only when the dialog returned OK.
    /// </summary>
    public GlobalSettings Settings { get; }

    public GlobalSettingsForm(GlobalSettings settings, SecretProtector protector)
    {
        // Cloning first means nothing done in this dialog reaches the caller's object; see Clone
        // for the null case.
        Settings = Clone(settings);
        _protector = protector;

        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "Global Ayarlar";
        Width = 800;
        Height = 860;
        MinimumSize = new Size(700, 550);
        StartPosition = FormStartPosition.CenterParent;

        FormStateStore.Attach(this, "GlobalSettings", false);
        MinimizeBox = false;
        DoubleBuffered = true;
        // Turns on double-buffered painting for the form itself, alongside the DoubleBuffered
        // property set just above.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);

        // --- Google Drive sekmesi ---
        _authMethodCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
        _clientIdBox = new TextBox { Width = 340 };
        _clientSecretBox = new TextBox { Width = 340, UseSystemPasswordChar = true };
        _tokenPathBox = new TextBox { Width = 300 };
        _serviceAccountPathBox = new TextBox { Width = 300 };
        _appNameBox = new TextBox { Width = 220 };
        _driveStatusLabel = new Label { AutoSize = true, ForeColor = Color.DimGray };

        // --- E-posta sekmesi ---
        _smtpHostBox = new TextBox { Width = 220 };
        // 587 is only the initial value; LoadFromSettings replaces it, falling back to 587 when
        // the stored port is zero or negative.
        _smtpPort = new NumericUpDown { Minimum = 1, Maximum = 65535, Value = 587, Width = 110 };
        _smtpSslCheck = new CheckBox { Text = "SSL/TLS", AutoSize = true, Checked = true };
        _smtpUserBox = new TextBox { Width = 220 };
        _smtpPasswordBox = new TextBox { Width = 220, UseSystemPasswordChar = true };
        _smtpFromBox = new TextBox { Width = 220 };
        _smtpFromNameBox = new TextBox { Width = 220 };
        _smtpToBox = new TextBox { Width = 340, PlaceholderText = "virgülle ayrılmış birden fazla adres" };
        _emailEnabledCheck = new CheckBox { Text = "E-posta bildirimleri etkin", AutoSize = true, Checked = true };

        // --- SMS sekmesi ---
        _smsEnabledCheck = new CheckBox { Text = "SMS bildirimleri etkin", AutoSize = true };
        _smsProviderCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
        _twilioSidBox = new TextBox { Width = 260 };
        _twilioTokenBox = new TextBox { Width = 260, UseSystemPasswordChar = true };
        _twilioFromBox = new TextBox { Width = 160 };
        _webhookUrlBox = new TextBox { Width = 340 };
        _webhookMethodCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 100 };
        _webhookContentTypeBox = new TextBox { Width = 200 };
        _webhookBodyBox = new TextBox { Width = 400, Height = 60, Multiline = true };
        _webhookHeadersBox = new TextBox { Width = 400, Height = 50, Multiline = true, PlaceholderText = "Her satıra bir header: Anahtar: Değer" };
        _smsToBox = new TextBox { Width = 340, PlaceholderText = "virgülle ayrılmış telefon numaraları" };

        // --- Şablonlar sekmesi ---
        _tplSuccessSubject = new TextBox { Width = 420 };
        _tplSuccessBody = new TextBox { Width = 420, Height = 80, Multiline = true };
        _tplFailureSubject = new TextBox { Width = 420 };
        _tplFailureBody = new TextBox { Width = 420, Height = 80, Multiline = true };
        _tplDiskSubject = new TextBox { Width = 420 };
        _tplDiskBody = new TextBox { Width = 420, Height = 80, Multiline = true };
        _tplSmsSuccess = new TextBox { Width = 420 };
        _tplSmsFailure = new TextBox { Width = 420 };
        _tplSmsDisk = new TextBox { Width = 420 };

        // --- Varsayılanlar sekmesi ---
        _defRetention = new NumericUpDown { Minimum = 0, Maximum = 100000, Width = 110 };
        _defLocalRetention = new NumericUpDown { Minimum = 0, Maximum = 100000, Width = 110 };
        _defMinDisk = new NumericUpDown { Minimum = 0, Maximum = 100000, Width = 110 };
        _defRetryCount = new NumericUpDown { Minimum = 0, Maximum = 20, Width = 80 };
        // 86400 seconds caps the default retry delay at one day.
        _defRetryDelay = new NumericUpDown { Minimum = 0, Maximum = 86400, Width = 110 };

        // --- Güncelleme sekmesi ---
        _updateCheckEnabled = new CheckBox { Text = "Yeni sürümleri kontrol et", AutoSize = true };
        _updateAutoInstall = new CheckBox { Text = "Yeni sürüm çıktığında kendiliğinden kur", AutoSize = true };
        // 24 * 30 = 720 hours, so the check interval ranges from one hour to thirty days;
        // LoadFromSettings clamps stored values to the same bounds.
        _updateIntervalHours = new NumericUpDown { Minimum = 1, Maximum = 24 * 30, Width = 110 };
        _updateManifestUrl = new TextBox { Width = 420 };

        // Each Build method also fills the items of its combo boxes and, for the update tab, hooks
        // CheckedChanged, all before LoadFromSettings runs.
        var tabs = new TabControl { Dock = DockStyle.Fill };
        tabs.TabPages.Add(BuildGoogleTab());
        tabs.TabPages.Add(BuildEmailTab());
        tabs.TabPages.Add(BuildSmsTab());
        tabs.TabPages.Add(BuildTemplatesTab());
        tabs.TabPages.Add(BuildDefaultsTab());
        tabs.TabPages.Add(BuildUpdateTab());

        // This button has no DialogResult of its own; its Click runs Save, which sets OK only
        // after writing every field back.
        var save = new Button
        {
            Text = "Kaydet",
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            MinimumSize = new Size(110, 0)
        };
        // DialogResult Cancel ends the modal dialog without running Save, and the CancelButton
        // assignment below also maps Esc to this button.
        var cancel = new Button
        {
            Text = "Vazgeç",
            DialogResult = DialogResult.Cancel,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            MinimumSize = new Size(110, 0)
        };
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(10)
        };
        // With RightToLeft flow the first control added sits at the right edge, so Cancel ends up
        // rightmost and Save to its left.
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(save);

        save.Click += (_, _) => Save();
        // Forces the newly shown page and all its children to lay out and repaint as soon as it is
        // selected.
        tabs.Selected += (_, e) =>
        {
            e.TabPage?.PerformLayout();
            e.TabPage?.Invalidate(true);
        };
        Controls.Add(tabs);
        // Docking runs in reverse of collection order, so the button strip added last is docked to
        // the bottom first and the Fill tab control takes only the space left above it.
        Controls.Add(buttons);
        CancelButton = cancel;

        // Must run after the tab builders: the combo boxes only have items from that point, so
        // selecting by value works, and the update checkbox's CheckedChanged handler is already
        // attached.
        LoadFromSettings();
    }

    // --- Google Drive sekmesi ---
    private TabPage BuildGoogleTab()
    {
        var page = new TabPage("Google Drive");
        var layout = NewLayout();
        layout.Dock = DockStyle.Top;
        // These strings must match the values stored in GoogleDrive.AuthMethod, because
        // LoadFromSettings selects by value and Save writes SelectedItem back as text.
        _authMethodCombo.Items.AddRange(["OAuth", "ServiceAccount"]);

        AddRow(layout, "Kimlik yöntemi:", _authMethodCombo);
        AddRow(layout, "OAuth Client ID:", _clientIdBox);
        AddRow(layout, "OAuth Client Secret:", _clientSecretBox);

        var tokenPicker = new FlowLayoutPanel { AutoSize = true };
        tokenPicker.Controls.Add(_tokenPathBox);
        var tokenBrowse = new Button { Text = "Gözat...", AutoSize = true };
        tokenBrowse.Click += (_, _) =>
        {
            using var dialog = new FolderBrowserDialog();
            // Only an OK result replaces the path; cancelling the folder dialog keeps the current
            // text, as the JSON file picker below does too.
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                _tokenPathBox.Text = dialog.SelectedPath;
            }
        };
        tokenPicker.Controls.Add(tokenBrowse);
        AddRow(layout, "Token klasörü:", tokenPicker);

        var saPicker = new FlowLayoutPanel { AutoSize = true };
        saPicker.Controls.Add(_serviceAccountPathBox);
        var saBrowse = new Button { Text = "Gözat...", AutoSize = true };
        saBrowse.Click += (_, _) =>
        {
            var dialog = new OpenFileDialog { Filter = "JSON dosyası (*.json)|*.json" };
            using (dialog)
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    _serviceAccountPathBox.Text = dialog.FileName;
                }
            }
        };
        saPicker.Controls.Add(saBrowse);
        AddRow(layout, "Service Account JSON:", saPicker);

        AddRow(layout, "Uygulama adı:", _appNameBox);

        var actions = new FlowLayoutPanel { AutoSize = true };
        var authButton = new Button { Text = "Google ile Yetkilendir...", AutoSize = true };
        authButton.Click += async (_, _) => await AuthorizeAsync();
        actions.Controls.Add(authButton);
        var testButton = new Button { Text = "Bağlantıyı Test Et", AutoSize = true };
        testButton.Click += async (_, _) => await TestConnectionAsync();
        actions.Controls.Add(testButton);
        AddFullRow(layout, actions);
        AddFullRow(layout, _driveStatusLabel);

        page.Controls.Add(layout);
        return page;
    }

    /// <summary>
    /// Runs the interactive OAuth consent flow with the ID and secret currently typed, storing the
    /// token in a file store under the token folder. It reads nothing from Settings and changes
    /// only the token path box and the status label. A blank token box falls back to
    /// AppPaths.DefaultOAuthTokenPath, and the resolved path is written back to the box on success
    /// so Save keeps it.
    /// </summary>
    private async Task AuthorizeAsync()
    {
        var tokenPath = string.IsNullOrWhiteSpace(_tokenPathBox.Text) ? AppPaths.DefaultOAuthTokenPath : _tokenPathBox.Text.Trim();
        var clientId = _clientIdBox.Text.Trim();
        var clientSecret = _clientSecretBox.Text;
        // Warns and returns before opening anything when either value is empty or whitespace; the
        // ID is trimmed but the secret is used exactly as typed.
        if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(clientSecret))
        {
            MessageBox.Show(this, "Önce OAuth Client ID / Client Secret girin.", "Eksik bilgi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var waiting = new WaitingForm("Tarayıcı açılıyor, Google hesabınızla giriş yapıp izin verin...\n(\"Google bu uygulamayı doğrulamadı\" uyarısı çıkarsa Gelişmiş > Git ile devam edin.)");
        // Closing the waiting window, or five minutes without an answer from the browser, cancels
        // the sign-in, so an abandoned consent page does not leave it waiting for ever.
        using var cancel = new CancellationTokenSource(TimeSpan.FromMinutes(5));
        // Giving the waiting window a close box is what lets the user close it and so trigger the
        // FormClosed cancellation below.
        waiting.ControlBox = true;
        waiting.FormClosed += (_, _) => cancel.Cancel();
        waiting.Show(this);
        // Show is non-modal, so pending messages are pumped here to let the window paint before
        // the await begins.
        Application.DoEvents();

        try
        {
            // Creates the folder if it is missing; with fullPath true the file store uses
            // tokenPath as given rather than as a folder name under the user's application data.
            Directory.CreateDirectory(tokenPath);
            var secrets = new ClientSecrets { ClientId = clientId, ClientSecret = clientSecret };
            var store = new FileDataStore(tokenPath, fullPath: true);

            // The token is saved under the user key "backup-service-user", so anything loading it
            // from the same folder must ask for that key; the scope requested is full Drive
            // access. A cancelled or timed-out token surfaces as an exception handled in the catch
            // below.
            await GoogleWebAuthorizationBroker.AuthorizeAsync(
                secrets,
                [DriveService.Scope.Drive],
                "backup-service-user",
                cancel.Token,
                store);

            // Closing here also fires the FormClosed handler, which cancels a source that is still
            // alive because the using declaration has not disposed it yet.
            waiting.Close();
            _tokenPathBox.Text = tokenPath;
            _driveStatusLabel.Text = $"Yetkilendirme tamamlandı: {DateTime.Now:HH:mm:ss}";
            _driveStatusLabel.ForeColor = Color.Green;
        }
        catch (Exception ex)
        {
            // Any failure, including the five-minute timeout or the user closing the wait window,
            // ends here and shows the exception message in red.
            waiting.Close();
            _driveStatusLabel.Text = $"Yetkilendirme başarısız: {ex.Message}";
            _driveStatusLabel.ForeColor = Color.Firebrick;
        }
    }

    /// <summary>
    /// Builds a one-off GoogleDriveService from the current field values rather than from Settings,
    /// so unsaved edits can be tested. The OAuth secret is passed as typed, and a blank token path
    /// or application name falls back to the same defaults that LoadFromSettings and Save use. On
    /// success the value returned by the service's test call is shown; on failure, the exception
    /// message.
    /// </summary>
    private async Task TestConnectionAsync()
    {
        var waiting = new WaitingForm("Google Drive'a bağlanılıyor...");
        waiting.Show(this);
        Application.DoEvents();

        try
        {
            var data = new GoogleDriveSettingsData
            {
                AuthMethod = _authMethodCombo.SelectedItem?.ToString() ?? "OAuth",
                OAuthClientId = _clientIdBox.Text.Trim(),
                OAuthClientSecret = _clientSecretBox.Text,
                OAuthTokenStorePath = string.IsNullOrWhiteSpace(_tokenPathBox.Text) ? AppPaths.DefaultOAuthTokenPath : _tokenPathBox.Text.Trim(),
                ServiceAccountKeyPath = _serviceAccountPathBox.Text.Trim(),
                ApplicationName = string.IsNullOrWhiteSpace(_appNameBox.Text) ? "BackupToDriveService" : _appNameBox.Text.Trim()
            };

            // NullLogger discards the service's log output; the outcome is reported only through
            // the status label.
            var service = new GoogleDriveService(NullLogger<GoogleDriveService>.Instance, data);
            var accountEmail = await service.TestConnectionAsync(CancellationToken.None);

            waiting.Close();
            _driveStatusLabel.Text = $"Bağlantı başarılı: {accountEmail}";
            _driveStatusLabel.ForeColor = Color.Green;
        }
        catch (Exception ex)
        {
            waiting.Close();
            _driveStatusLabel.Text = $"Bağlantı başarısız: {ex.Message}";
            _driveStatusLabel.ForeColor = Color.Firebrick;
        }
    }

    // --- E-posta sekmesi ---
    private TabPage BuildEmailTab()
    {
        var page = new TabPage("E-posta");
        var layout = NewLayout();
        layout.Dock = DockStyle.Top;

        AddFullRow(layout, _emailEnabledCheck);
        AddRow(layout, "SMTP sunucu:", _smtpHostBox);
        AddRow(layout, "Port:", _smtpPort);
        AddFullRow(layout, _smtpSslCheck);
        AddRow(layout, "Kullanıcı adı:", _smtpUserBox);
        AddRow(layout, "Şifre / uygulama şifresi:", _smtpPasswordBox);
        AddRow(layout, "Gönderen adres:", _smtpFromBox);
        AddRow(layout, "Gönderen adı:", _smtpFromNameBox);
        AddRow(layout, "Varsayılan alıcı(lar):", _smtpToBox);

        var testButton = new Button { Text = "Test E-postası Gönder", AutoSize = true };
        var statusLabel = new Label { AutoSize = true, ForeColor = Color.DimGray };
        // Sends with the fields as typed, including the plain password, and with a fresh
        // NotificationTemplates rather than the templates tab, so template edits do not change the
        // test; the returned ok flag and error text drive the label.
        testButton.Click += async (_, _) =>
        {
            var email = BuildEmailFromFields();
            var notifier = new EmailNotifier(NullLogger<EmailNotifier>.Instance, email, new NotificationTemplates(), "Test", true, true);
            var (ok, error) = await notifier.SendTestEmailAsync(CancellationToken.None);
            statusLabel.Text = ok ? "Test e-postası gönderildi." : $"Hata: {error}";
            statusLabel.ForeColor = ok ? Color.Green : Color.Firebrick;
        };
        AddFullRow(layout, testButton);
        AddFullRow(layout, statusLabel);

        page.Controls.Add(layout);
        return page;
    }

    private EmailSettingsData BuildEmailFromFields() => new()
    {
        Enabled = _emailEnabledCheck.Checked,
        SmtpHost = _smtpHostBox.Text.Trim(),
        SmtpPort = (int)_smtpPort.Value,
        UseSsl = _smtpSslCheck.Checked,
        Username = _smtpUserBox.Text.Trim(),
        Password = _smtpPasswordBox.Text,
        FromAddress = _smtpFromBox.Text.Trim(),
        FromName = string.IsNullOrWhiteSpace(_smtpFromNameBox.Text) ? "Backup Servisi" : _smtpFromNameBox.Text.Trim(),
        ToAddresses = _smtpToBox.Text.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList()
    };

    // --- SMS sekmesi ---
    private TabPage BuildSmsTab()
    {
        var page = new TabPage("SMS");
        var layout = NewLayout();
        AddFullRow(layout, _smsEnabledCheck);
        // Index order matters: BuildSmsFromFields and LoadFromSettings treat index 1 as
        // GenericWebhook and any other index as Twilio.
        _smsProviderCombo.Items.AddRange(["Twilio", "GenericWebhook"]);
        AddRow(layout, "Sağlayıcı:", _smsProviderCombo);
        AddRow(layout, "Alıcı telefon(lar):", _smsToBox);

        var twilioPanel = NewLayout();
        AddRow(twilioPanel, "Account SID:", _twilioSidBox);
        AddRow(twilioPanel, "Auth Token:", _twilioTokenBox);
        AddRow(twilioPanel, "Gönderen numara:", _twilioFromBox);
        var twilioGroup = CreateSection("Twilio", twilioPanel);

        var webhookPanel = NewLayout();
        AddRow(webhookPanel, "URL:", _webhookUrlBox);
        // The first item, POST, is what LoadFromSettings selects when the stored method matches
        // neither entry.
        _webhookMethodCombo.Items.AddRange(["POST", "GET"]);
        AddRow(webhookPanel, "Metod:", _webhookMethodCombo);
        AddRow(webhookPanel, "Content-Type:", _webhookContentTypeBox);
        AddRow(webhookPanel, "Gövde şablonu ({Phone}, {Message}):", _webhookBodyBox);
        AddRow(webhookPanel, "Ek header'lar:", _webhookHeadersBox);
        var webhookGroup = CreateSection("Genel HTTP Webhook (NetGSM, İleti Merkezi vb. için)", webhookPanel);

        var testButton = new Button { Text = "Test SMS Gönder", AutoSize = true };
        var statusLabel = new Label { AutoSize = true, ForeColor = Color.DimGray, Padding = new Padding(0, 8, 0, 0) };
        testButton.Click += async (_, _) =>
        {
            var sms = BuildSmsFromFields();
            // Like the e-mail test, this sends with the token as typed and default templates; only
            // the ok flag and error text are used.
            var notifier = new SmsNotifier(NullLogger<SmsNotifier>.Instance, sms, new NotificationTemplates(), "Test", true, true);
            var (ok, error) = await notifier.SendTestSmsAsync(CancellationToken.None);
            statusLabel.Text = ok ? "Test SMS gönderildi." : $"Hata: {error}";
            statusLabel.ForeColor = ok ? Color.Green : Color.Firebrick;
        };
        var testRow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight };
        testRow.Controls.Add(testButton);
        testRow.Controls.Add(statusLabel);

        // The form fields, both provider sections and the test row go into one scrollable column,
        // unlike most other tabs, which dock a single layout to the top.
        var stack = NewScrollableStack();
        AddStackItem(stack, layout);
        AddStackItem(stack, twilioGroup);
        AddStackItem(stack, webhookGroup);
        AddStackItem(stack, testRow);
        page.Controls.Add(stack);
        return page;
    }

    /// <summary>
    /// Builds SMS settings with the Twilio token as typed; Save replaces it with the Encrypt output
    /// afterwards.
    /// </summary>
    private SmsSettings BuildSmsFromFields()
    {
        var headers = new Dictionary<string, string>();
        foreach (var line in _webhookHeadersBox.Lines)
        {
            // Each header line is split at its first colon, so "Authorization: Bearer a:b" gives
            // key "Authorization" and value "Bearer a:b". Lines with no colon, or with a colon in
            // the first position, are skipped, and a repeated key keeps its last value.
            var idx = line.IndexOf(':');
            if (idx > 0)
            {
                headers[line[..idx].Trim()] = line[(idx + 1)..].Trim();
            }
        }

        // A SelectedIndex of -1 falls through to Twilio, a blank content type becomes
        // application/json, and no method selection becomes POST; phone numbers are split, trimmed
        // and filtered like the e-mail recipients.
        return new SmsSettings
        {
            Enabled = _smsEnabledCheck.Checked,
            Provider = _smsProviderCombo.SelectedIndex == 1 ? SmsProvider.GenericWebhook : SmsProvider.Twilio,
            TwilioAccountSid = _twilioSidBox.Text.Trim(),
            TwilioAuthToken = _twilioTokenBox.Text,
            TwilioFromNumber = _twilioFromBox.Text.Trim(),
            WebhookUrl = _webhookUrlBox.Text.Trim(),
            WebhookMethod = _webhookMethodCombo.SelectedItem?.ToString() ?? "POST",
            WebhookContentType = string.IsNullOrWhiteSpace(_webhookContentTypeBox.Text) ? "application/json" : _webhookContentTypeBox.Text.Trim(),
            WebhookBodyTemplate = _webhookBodyBox.Text,
            WebhookHeaders = headers,
            ToPhoneNumbers = _smsToBox.Text.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList()
        };
    }

    // --- Şablonlar sekmesi ---
    private TabPage BuildTemplatesTab()
    {
        var page = new TabPage("Bildirim Şablonları");
        var stack = NewScrollableStack();

        // Lists NotificationTemplateEngine.AvailableTokens separated by spaces; AutoSize with a
        // 700-pixel MaximumSize makes the label wrap instead of widening the page.
        var hint = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(700, 0),
            Text = "Kullanılabilir yer tutucular: " + string.Join(" ", NotificationTemplateEngine.AvailableTokens)
        };
        AddStackItem(stack, hint);

        // Template texts are kept exactly as typed; Save does not trim them, unlike most other
        // text fields.
        var layout = NewLayout();
        AddRow(layout, "Başarı e-postası konusu:", _tplSuccessSubject);
        AddRow(layout, "Başarı e-postası metni:", _tplSuccessBody);
        AddRow(layout, "Başarısızlık e-postası konusu:", _tplFailureSubject);
        AddRow(layout, "Başarısızlık e-postası metni:", _tplFailureBody);
        AddRow(layout, "Disk alanı uyarısı konusu:", _tplDiskSubject);
        AddRow(layout, "Disk alanı uyarısı metni:", _tplDiskBody);
        AddRow(layout, "Başarı SMS metni:", _tplSmsSuccess);
        AddRow(layout, "Başarısızlık SMS metni:", _tplSmsFailure);
        AddRow(layout, "Disk alanı SMS metni:", _tplSmsDisk);
        AddStackItem(stack, layout);

        page.Controls.Add(stack);
        return page;
    }

    // --- Varsayılanlar sekmesi ---
    private TabPage BuildDefaultsTab()
    {
        var page = new TabPage("Varsayılanlar");
        var layout = NewLayout();
        layout.Dock = DockStyle.Top;

        AddRow(layout, "Varsayılan Drive saklama sayısı:", _defRetention);
        AddRow(layout, "Varsayılan lokal saklama sayısı:", _defLocalRetention);
        AddRow(layout, "Varsayılan minimum disk alanı (GB):", _defMinDisk);
        AddRow(layout, "Varsayılan yeniden deneme sayısı:", _defRetryCount);
        AddRow(layout, "Varsayılan yeniden deneme aralığı (sn):", _defRetryDelay);
        var note = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(560, 0),
            ForeColor = Color.DimGray,
            Text = "Bu değerler, yeni bir görev oluştururken başlangıç değeri olarak önerilir; her görev daha sonra kendi değerlerini bağımsız olarak değiştirebilir."
        };
        AddFullRow(layout, note);

        page.Controls.Add(layout);
        return page;
    }

    // --- Güncelleme sekmesi ---
    private TabPage BuildUpdateTab()
    {
        var page = new TabPage("Güncelleme");
        var layout = NewLayout();
        layout.Dock = DockStyle.Top;

        AddFullRow(layout, _updateCheckEnabled);
        AddFullRow(layout, _updateAutoInstall);
        AddRow(layout, "Kontrol sıklığı (saat):", _updateIntervalHours);
        AddRow(layout, "Manifest adresi:", _updateManifestUrl);
        var note = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(560, 0),
            ForeColor = Color.DimGray,
            Text = "Otomatik kurulum kapalıyken sürüm kontrolü devam eder ve yeni sürüm çıktığında uyarılırsınız; yalnızca kurulum kendiliğinden yapılmaz — \"Servis\" sayfasından istediğiniz zaman kurabilirsiniz.\r\n\r\nKurulum, çalışan bir yedeklemenin ortasına denk gelirse yedekleme bitene kadar ertelenir.\r\n\r\nSürüm kontrolünü tamamen kapatmak, güncelleme sunucusuna hiç bağlanılmaması demektir."
        };
        AddFullRow(layout, note);

        // The handler is attached before LoadFromSettings runs, and the immediate call sets the
        // dependent controls for the current unchecked state, because loading a false value later
        // raises no CheckedChanged event.
        _updateCheckEnabled.CheckedChanged += (_, _) => UpdateUpdateControlsEnabled();
        UpdateUpdateControlsEnabled();

        page.Controls.Add(layout);
        return page;
    }

    // --- Yardımcılar ---

    private static TableLayoutPanel NewLayout()
    {
        // A two-column grid, label and control, starting with no rows; AddRow and AddFullRow
        // append rows one at a time.
        return new TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 2,
            Padding = new Padding(8)
        };
    }

    /// <summary>
    /// One full-width column that scrolls; invalidating the panel and its children on Scroll makes
    /// the scrolled content repaint.
    /// </summary>
    private static TableLayoutPanel NewScrollableStack()
    {
        var panel = new DoubleBufferedTableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            AutoScroll = true,
            Padding = new Padding(6)
        };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        panel.Scroll += (_, _) => panel.Invalidate(true);
        return panel;
    }

    private static Control CreateSection(string title, Control content)
    {
        // A bordered two-row table used as a group box: the bold title goes in row 0 and the
        // content, docked to the top, in row 1.
        var group = new TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            RowCount = 2,
            BorderStyle = BorderStyle.FixedSingle,
            Padding = new Padding(10),
            CellBorderStyle = TableLayoutPanelCellBorderStyle.None
        };
        group.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        group.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        // The bold font is derived from the table's own font, so it follows whatever font the
        // table inherits.
        var titleLabel = new Label { Text = title, AutoSize = true, Font = new Font(group.Font, FontStyle.Bold), Margin = new Padding(0, 0, 0, 10) };
        content.Dock = DockStyle.Top;
        content.Margin = new Padding(0);
        group.Controls.Add(titleLabel, 0, 0);
        group.Controls.Add(content, 0, 1);
        return group;
    }

    private static void AddStackItem(TableLayoutPanel stack, Control control)
    {
        control.Dock = DockStyle.Top;
        control.Margin = new Padding(0, 0, 0, 10);

        // Grows the stack by one auto-sized row and places the control in it: on an empty stack
        // RowCount becomes 1 and the control goes in row 0, and the third call places it in row 2.
        stack.RowCount++;
        stack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        stack.Controls.Add(control, 0, stack.RowCount - 1);
    }

    private static void AddRow(TableLayoutPanel layout, string label, Control control)
    {
        // Uses the same row growth as AddStackItem, with a new label in column 0 and the control
        // in column 1; the label's 6-pixel top padding lowers its text beside the control.
        layout.RowCount++;
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.Controls.Add(new Label { Text = label, AutoSize = true, Padding = new Padding(0, 6, 8, 0) }, 0, layout.RowCount - 1);
        layout.Controls.Add(control, 1, layout.RowCount - 1);
    }

    private static void AddFullRow(TableLayoutPanel layout, Control control)
    {
        // Puts the control in column 0 and spans it over both columns, for checkboxes, buttons and
        // notes that have no label.
        layout.RowCount++;
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.Controls.Add(control, 0, layout.RowCount - 1);
        layout.SetColumnSpan(control, 2);
    }

    /// <summary>
    /// Copies Settings into the controls, substituting defaults for blank or unknown stored values;
    /// it runs once, from the constructor.
    /// </summary>
    private void LoadFromSettings()
    {
        // Setting SelectedItem to a string not in the list leaves SelectedIndex at -1, so an
        // unknown or differently cased method falls back to the first item, OAuth.
        _authMethodCombo.SelectedItem = Settings.GoogleDrive.AuthMethod;
        if (_authMethodCombo.SelectedIndex < 0)
        {
            _authMethodCombo.SelectedIndex = 0;
        }
        _clientIdBox.Text = Settings.GoogleDrive.OAuthClientId;
        _clientSecretBox.Text = _protector.Decrypt(Settings.GoogleDrive.OAuthClientSecret);
        // A blank stored token path shows the default path; Save stores the box text, so after the
        // first save the default is stored explicitly.
        _tokenPathBox.Text = string.IsNullOrWhiteSpace(Settings.GoogleDrive.OAuthTokenStorePath) ? AppPaths.DefaultOAuthTokenPath : Settings.GoogleDrive.OAuthTokenStorePath;
        _serviceAccountPathBox.Text = Settings.GoogleDrive.ServiceAccountKeyPath;
        _appNameBox.Text = string.IsNullOrWhiteSpace(Settings.GoogleDrive.ApplicationName) ? "BackupToDriveService" : Settings.GoogleDrive.ApplicationName;

        _emailEnabledCheck.Checked = Settings.Email.Enabled;
        _smtpHostBox.Text = Settings.Email.SmtpHost;
        // A zero or negative port shows 587; otherwise the stored port must lie in 1..65535, since
        // assigning a NumericUpDown a value outside Minimum..Maximum throws
        // ArgumentOutOfRangeException.
        _smtpPort.Value = Settings.Email.SmtpPort <= 0 ? 587 : Settings.Email.SmtpPort;
        _smtpSslCheck.Checked = Settings.Email.UseSsl;
        _smtpUserBox.Text = Settings.Email.Username;
        _smtpPasswordBox.Text = _protector.Decrypt(Settings.Email.Password);
        _smtpFromBox.Text = Settings.Email.FromAddress;
        _smtpFromNameBox.Text = Settings.Email.FromName;
        _smtpToBox.Text = string.Join(", ", Settings.Email.ToAddresses);

        _smsEnabledCheck.Checked = Settings.Sms.Enabled;
        // GenericWebhook selects index 1 and every other provider index 0, mirroring
        // BuildSmsFromFields.
        _smsProviderCombo.SelectedIndex = Settings.Sms.Provider == SmsProvider.GenericWebhook ? 1 : 0;
        _twilioSidBox.Text = Settings.Sms.TwilioAccountSid;
        _twilioTokenBox.Text = _protector.Decrypt(Settings.Sms.TwilioAuthToken);
        _twilioFromBox.Text = Settings.Sms.TwilioFromNumber;
        _webhookUrlBox.Text = Settings.Sms.WebhookUrl;
        _webhookMethodCombo.SelectedItem = string.IsNullOrWhiteSpace(Settings.Sms.WebhookMethod) ? "POST" : Settings.Sms.WebhookMethod;
        if (_webhookMethodCombo.SelectedIndex < 0)
        {
            _webhookMethodCombo.SelectedIndex = 0;
        }
        _webhookContentTypeBox.Text = string.IsNullOrWhiteSpace(Settings.Sms.WebhookContentType) ? "application/json" : Settings.Sms.WebhookContentType;
        _webhookBodyBox.Text = Settings.Sms.WebhookBodyTemplate;
        // Writes one "Key: Value" line per header, the format BuildSmsFromFields parses back, so
        // each pair survives a load and save.
        _webhookHeadersBox.Text = string.Join(Environment.NewLine, Settings.Sms.WebhookHeaders.Select(kv => $"{kv.Key}: {kv.Value}"));
        _smsToBox.Text = string.Join(", ", Settings.Sms.ToPhoneNumbers);

        _tplSuccessSubject.Text = Settings.Templates.Success.Subject;
        _tplSuccessBody.Text = Settings.Templates.Success.Body;
        _tplFailureSubject.Text = Settings.Templates.Failure.Subject;
        _tplFailureBody.Text = Settings.Templates.Failure.Body;
        _tplDiskSubject.Text = Settings.Templates.DiskSpaceAlert.Subject;
        _tplDiskBody.Text = Settings.Templates.DiskSpaceAlert.Body;
        _tplSmsSuccess.Text = Settings.Templates.SmsSuccess;
        _tplSmsFailure.Text = Settings.Templates.SmsFailure;
        _tplSmsDisk.Text = Settings.Templates.SmsDiskSpaceAlert;
        // These assignments are not clamped, so stored defaults must lie within each control's
        // range (0..100000, retry count 0..20, delay 0..86400) or the assignment throws.
        _defRetention.Value = Settings.DefaultRetentionCount;
        _defLocalRetention.Value = Settings.DefaultLocalRetentionCount;
        _defMinDisk.Value = Settings.DefaultMinimumFreeDiskSpaceGB;
        _defRetryCount.Value = Settings.DefaultRetryCount;
        _defRetryDelay.Value = Settings.DefaultRetryDelaySeconds;
        _updateCheckEnabled.Checked = Settings.Update.CheckForUpdates;
        _updateAutoInstall.Checked = Settings.Update.AutomaticInstall;
        // Clamp keeps the interval within 1..720: a stored 0 shows as 1, and a stored 1000 shows
        // as 720.
        _updateIntervalHours.Value = Math.Clamp(Settings.Update.CheckIntervalHours, 1, 24 * 30);
        _updateManifestUrl.Text = Settings.Update.ManifestUrl;
    }

    /// <summary>
    /// Writes every control back into Settings, then sets OK and closes. No validation happens
    /// here; values are limited only by the controls' own ranges and lists.
    /// </summary>
    private void Save()
    {
        // Google Drive
        Settings.GoogleDrive.AuthMethod = _authMethodCombo.SelectedItem?.ToString() ?? "OAuth";
        Settings.GoogleDrive.OAuthClientId = _clientIdBox.Text.Trim();
        // The Encrypt output replaces the stored secret on every save, even when the box was not
        // changed.
        Settings.GoogleDrive.OAuthClientSecret = _protector.Encrypt(_clientSecretBox.Text);
        Settings.GoogleDrive.OAuthTokenStorePath = _tokenPathBox.Text.Trim();
        Settings.GoogleDrive.ServiceAccountKeyPath = _serviceAccountPathBox.Text.Trim();
        Settings.GoogleDrive.ApplicationName = string.IsNullOrWhiteSpace(_appNameBox.Text) ? "BackupToDriveService" : _appNameBox.Text.Trim();

        // E-posta
        Settings.Email = BuildEmailFromFields();
        // Must follow the replacement above: BuildEmailFromFields puts the plain password into the
        // new object, and this line overwrites it. Because Settings.Email is replaced as a whole,
        // any property not set by BuildEmailFromFields takes the type's default.
        Settings.Email.Password = _protector.Encrypt(_smtpPasswordBox.Text);

        // SMS
        Settings.Sms = BuildSmsFromFields();
        // Same order as for e-mail: the plain token from BuildSmsFromFields is overwritten with
        // the Encrypt output, and Settings.Sms is replaced as a whole.
        Settings.Sms.TwilioAuthToken = _protector.Encrypt(_twilioTokenBox.Text);

        // Şablonlar
        Settings.Templates.Success = new NotificationTemplate { Subject = _tplSuccessSubject.Text, Body = _tplSuccessBody.Text };
        Settings.Templates.Failure = new NotificationTemplate { Subject = _tplFailureSubject.Text, Body = _tplFailureBody.Text };
        Settings.Templates.DiskSpaceAlert = new NotificationTemplate { Subject = _tplDiskSubject.Text, Body = _tplDiskBody.Text };
        Settings.Templates.SmsSuccess = _tplSmsSuccess.Text;
        Settings.Templates.SmsFailure = _tplSmsFailure.Text;
        Settings.Templates.SmsDiskSpaceAlert = _tplSmsDisk.Text;

        // Varsayılanlar
        Settings.DefaultRetentionCount = (int)_defRetention.Value;
        Settings.DefaultLocalRetentionCount = (int)_defLocalRetention.Value;
        Settings.DefaultMinimumFreeDiskSpaceGB = (int)_defMinDisk.Value;
        Settings.DefaultRetryCount = (int)_defRetryCount.Value;
        Settings.DefaultRetryDelaySeconds = (int)_defRetryDelay.Value;

        // Güncelleme
        Settings.Update.CheckForUpdates = _updateCheckEnabled.Checked;
        Settings.Update.AutomaticInstall = _updateAutoInstall.Checked;
        // The cast is exact because the control has no decimal places and its range is 1..720.
        Settings.Update.CheckIntervalHours = (int)_updateIntervalHours.Value;
        Settings.Update.ManifestUrl = _updateManifestUrl.Text.Trim();

        // Setting DialogResult on a modal form already ends ShowDialog with OK; Close follows it.
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// The string enum converter writes enums by name, and the same options read them back, so the
    /// round trip in Clone keeps every enum value.
    /// </summary>
    private static readonly JsonSerializerOptions CloneOptions = new() { Converters = { new JsonStringEnumConverter() } };

    /// <summary>
    /// Deep copy made by serialising to JSON and reading it back, so nested objects such as Email,
    /// Sms and Templates become new instances; only what the serializer writes, public properties
    /// by default, survives. A null input serialises to "null", deserialises to null, and becomes a
    /// fresh GlobalSettings.
    /// </summary>
    private static GlobalSettings Clone(GlobalSettings settings)
    {
        var json = JsonSerializer.Serialize(settings, CloneOptions);
        return JsonSerializer.Deserialize<GlobalSettings>(json, CloneOptions) ?? new GlobalSettings();
    }

    /// <summary>
    /// The auto-install, interval and manifest controls are usable only while update checking is
    /// ticked; their values are still saved either way.
    /// </summary>
    private void UpdateUpdateControlsEnabled()
    {
        _updateAutoInstall.Enabled = _updateCheckEnabled.Checked;
        _updateIntervalHours.Enabled = _updateCheckEnabled.Checked;
        _updateManifestUrl.Enabled = _updateCheckEnabled.Checked;
    }
}
