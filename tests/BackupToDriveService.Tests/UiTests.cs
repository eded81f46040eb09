/*
 * Drives the tool's forms as a user would, reaching their private controls and handlers by
 * reflection and answering their message boxes automatically. MessageBoxWatcher polls on a
 * WinForms timer, so it only acts while something pumps messages, such as the modal loop of a
 * shown box. FormDriver's Pump does the same pumping for async handlers. Each test fills a form's
 * fields, invokes its save or accept handler, and checks the model it produced along with any
 * message texts collected on the way.
 */
using System.Reflection;
using System.Windows.Forms;
using BackupToDriveService.Core.Config;
using BackupToDriveService.Core.Ipc;
using BackupToDriveService.Core.Models;
using BackupToDriveService.Core.Scheduling;
using BackupToDriveService.UI;
using BackupToDriveService.UI.Forms;

namespace BackupToDriveService.Tests;

/// <summary>
/// Answers the message boxes a form shows while a test drives it, keeping their texts.
/// </summary>
public sealed class MessageBoxWatcher : IDisposable
{
    /// <summary>
    /// A WinForms timer ticks on the UI thread, so boxes are found and answered from inside the
    /// modal loop that shows them.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 100 };

    public MessageBoxWatcher(DialogResult answer = DialogResult.OK)
    {
        _timer.Tick += (_, _) =>
        {
            // ToList copies the matches first, since answering a box can close it and change
            // OpenForms during the loop.
            foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
            {
                Texts.Add((string)form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form));
                // Setting DialogResult on a modal form ends its loop, so the handler that showed
                // the box carries on with this answer.
                form.DialogResult = answer;
            }
        };
        _timer.Start();
    }

    /// <summary>
    /// Texts are kept in the order the boxes were answered, letting tests compare the whole list at
    /// once.
    /// </summary>
    public List<string> Texts { get; } = new();

    public void Dispose() => _timer.Dispose();
}

/// <summary>Reaches the controls and handlers a user would use, which the forms keep private.</summary>
public static class FormDriver
{
    /// <summary>
    /// GetField sees only fields declared on the runtime type itself, not private ones of base
    /// classes; a wrong name gives null, and GetValue then throws NullReferenceException.
    /// </summary>
    public static T Field<T>(this object form, string name)
        => (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form);

    /// <summary>
    /// Returns null for a void method; anything the method throws arrives wrapped in
    /// TargetInvocationException.
    /// </summary>
    public static object? Call(this object form, string method, params object[] args)
        => form.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, args);

    /// <summary>Runs an async handler to its end, pumping the form's messages so its continuations run.</summary>
    public static void Pump(this object form, string method, params object[] args)
    {
        // The returned task may still be waiting on continuations posted to this thread, which
        // only run as DoEvents processes messages.
        var task = (Task)form.Call(method, args)!;
        while (!task.IsCompleted) Application.DoEvents();
        // GetResult rethrows a failure from the handler as its own exception rather than as an
        // AggregateException.
        task.GetAwaiter().GetResult();
    }
}

public class UiTests
{
    [Fact]
    public void JobEditForm_RefusesAnEmptyName_AndSavesTheJobWithEncryptedSecrets()
    {
        using var sandbox = new DataRootSandbox();
        var protector = Repo.NewProtector();
        var job = new BackupJob();
        using var form = new JobEditForm(job, new GlobalSettings(), protector, isNew: true);
        using var boxes = new MessageBoxWatcher();

        form.Field<TextBox>("_nameBox").Text = " ";
        form.Call("TrySave");
        Assert.Equal(["Görev adı boş olamaz."], boxes.Texts);
        // The refused save leaves the job untouched, keeping the default name of a new BackupJob.
        Assert.Equal("Yeni Görev", job.Name);

        // Surrounding spaces check that the saved name is trimmed.
        form.Field<TextBox>("_nameBox").Text = " Muhasebe ";
        form.Field<ListBox>("_sourceFoldersList").Items.AddRange(["C:\\Veri", "D:\\Belgeler"]);
        form.Field<CheckBox>("_useLocalBackupCheck").Checked = true;
        form.Field<TextBox>("_localBackupFolderBox").Text = "E:\\Yedek";
        form.Field<List<TriggerDefinition>>("_triggers").Add(new TriggerDefinition { Kind = TriggerKind.Weekly, DayOfWeek = DayOfWeek.Friday });
        form.Field<RadioButton>("_emailOverrideRadio").Checked = true;
        form.Field<TextBox>("_smtpPasswordBox").Text = "smtp-şifre";
        // The blank middle entry and the stray spaces should be dropped, leaving two addresses.
        form.Field<TextBox>("_smtpToBox").Text = "a@example.com, ,b@example.com ";
        form.Call("TrySave");

        Assert.Equal(DialogResult.OK, form.DialogResult);
        Assert.Equal(("Muhasebe", 2, "E:\\Yedek", string.Empty), (job.Name, job.SourceFolders.Count, job.LocalBackupFolder, job.DriveFolderId));
        Assert.Equal(TriggerKind.Weekly, job.Triggers.Single().Kind);
        // The stored password must differ from the typed text yet decrypt back to it.
        Assert.NotEqual("smtp-şifre", job.EmailOverride!.Password);
        Assert.Equal("smtp-şifre", protector.Decrypt(job.EmailOverride.Password));
        Assert.Equal(["a@example.com", "b@example.com"], job.EmailOverride.ToAddresses);
        Assert.Null(job.GoogleOverride);
    }

    [Fact]
    public void TriggerEditForm_BuildsTheTriggerOfTheChosenKind_AndKeepsItsId()
    {
        var existing = new TriggerDefinition { Kind = TriggerKind.Weekly, DayOfWeek = DayOfWeek.Wednesday, TimeOfDay = new TimeSpan(3, 15, 0) };
        using var form = new TriggerEditForm(existing);
        using var boxes = new MessageBoxWatcher();
        Assert.Equal("Çarşamba", form.Field<ComboBox>("_dayCombo").SelectedItem);

        // Assigning the enum value as an index relies on the combo listing kinds in enum order.
        form.Field<ComboBox>("_kindCombo").SelectedIndex = (int)TriggerKind.Interval;
        form.Field<NumericUpDown>("_intervalHours").Value = 0;
        form.Field<NumericUpDown>("_intervalMinutes").Value = 0;
        form.Call("Accept");
        Assert.Equal(["Aralık en az 1 dakika olmalıdır."], boxes.Texts);
        // A refused accept leaves Result as the very object passed in.
        Assert.Same(existing, form.Result);

        form.Field<NumericUpDown>("_intervalMinutes").Value = 30;
        form.Field<CheckBox>("_windowCheck").Checked = true;
        form.Field<DateTimePicker>("_windowStart").Value = DateTime.Today.AddHours(22);
        // An end before the start makes the window span midnight, from 22:00 to 02:00.
        form.Field<DateTimePicker>("_windowEnd").Value = DateTime.Today.AddHours(2);
        form.Call("Accept");

        var result = form.Result;
        Assert.Equal(DialogResult.OK, form.DialogResult);
        // The result keeps the existing Id while taking the new kind and period.
        Assert.Equal((existing.Id, TriggerKind.Interval, TimeSpan.FromMinutes(30)), (result.Id, result.Kind, result.IntervalPeriod));
        Assert.Equal("Her 30 dakikada bir (22:00-02:00 arası)", result.Describe());

        using var monthly = new TriggerEditForm(null);
        monthly.Field<ComboBox>("_kindCombo").SelectedIndex = (int)TriggerKind.Monthly;
        monthly.Field<CheckBox>("_lastDayCheck").Checked = true;
        monthly.Call("Accept");
        // Only the kind and the last-day box are set, so the 02:00 in the text comes from the
        // form's defaults.
        Assert.Equal("Ayın son günü saat 02:00", monthly.Result.Describe());
    }

    [Fact]
    public void LogViewerForm_HistoryRows_NameCoreResults()
    {
        using var sandbox = new DataRootSandbox();
        var store = new ConfigStore();
        var job = new BackupJob { Id = sandbox.Track(Guid.NewGuid()), Name = "Muhasebe" };
        var start = new DateTime(2026, 12, 1, 2, 0, 0);
        store.AppendHistory(job.Id, new RunHistoryEntry { StartedAt = start, Result = RunResult.Success, ZipSizeBytes = 1536, Warning = "atlandı" });
        store.AppendHistory(job.Id, new RunHistoryEntry { StartedAt = start.AddDays(1), Result = RunResult.Skipped, ErrorMessage = "Yazılım etkinleştirilmedi" });
        store.AppendHistory(job.Id, new RunHistoryEntry { StartedAt = start.AddDays(2), Result = RunResult.Cancelled });

        using var form = new LogViewerForm(new AppServices(store, Repo.NewProtector(), new PipeClient("btd-test-yok")), [job], job.Id);
        var rows = form.Field<DataGridView>("_historyGrid").Rows.Cast<DataGridViewRow>()
            .Select(r => $"{r.Cells["Result"].Value}|{r.Cells["ZipSize"].Value}|{r.Cells["Error"].Value}").ToList();

        // Rows run newest first. 1536 bytes divided by 1024 shows as 1.5 KB, entries with no size
        // show a dash, and a warning appears in the Error column with a prefix.
        Assert.Equal(["İptal edildi|-|", "Lisans nedeniyle çalışmadı|-|Yazılım etkinleştirilmedi", "Başarılı|1.5 KB|UYARI: atlandı"], rows);
    }

    [Fact]
    public void GlobalSettingsForm_SavesSecretsEncrypted()
    {
        var protector = Repo.NewProtector();
        var original = new GlobalSettings();
        using var form = new GlobalSettingsForm(original, protector);

        form.Field<TextBox>("_clientSecretBox").Text = "drive-sırrı";
        form.Field<TextBox>("_smtpPasswordBox").Text = "smtp-şifre";
        form.Field<TextBox>("_twilioTokenBox").Text = "twilio";
        form.Field<TextBox>("_smsToBox").Text = "+90555, +90556";
        form.Field<NumericUpDown>("_defRetryCount").Value = 5;
        form.Call("Save");

        var saved = form.Settings;
        Assert.Equal(DialogResult.OK, form.DialogResult);
        Assert.Equal(("drive-sırrı", "smtp-şifre", "twilio"), (protector.Decrypt(saved.GoogleDrive.OAuthClientSecret), protector.Decrypt(saved.Email.Password), protector.Decrypt(saved.Sms.TwilioAuthToken)));
        Assert.NotEqual("smtp-şifre", saved.Email.Password);
        Assert.Equal(["+90555", "+90556"], saved.Sms.ToPhoneNumbers);
        Assert.Equal(5, saved.DefaultRetryCount);
        // The form's Settings is a separate object, so the original passed in keeps its empty
        // password.
        Assert.Equal(string.Empty, original.Email.Password);
    }

    [Fact]
    public void MainForm_ListsJobsWithTheServiceState_OrSaysTheServiceIsUnreachable()
    {
        using var sandbox = new DataRootSandbox();
        var store = new ConfigStore();
        // A default TriggerDefinition is described as a daily run at 02:00 in the row checked
        // below.
        store.SaveJobs([new BackupJob { Id = sandbox.Track(Guid.NewGuid()), Name = "Gece", Triggers = [new TriggerDefinition()] }]);
        using var service = new ServiceHost();

        using var form = new MainForm(new AppServices(store, Repo.NewProtector(), service.Client));
        // Pump lets the poll's awaits finish, so the grid and status label are filled before they
        // are read.
        form.Pump("PollAsync");
        var row = form.Field<DataGridView>("_jobsGrid").Rows[0];
        Assert.Equal(("Gece", "Her gün saat 02:00", "Bekliyor"), (row.Cells["Name"].Value, row.Cells["Triggers"].Value, row.Cells["State"].Value));
        Assert.Equal("Servis çalışıyor (" + BackupToDriveService.Core.AppVersion.Current + ")", form.Field<Label>("_statusServiceLabel").Text);

        // No test serves this pipe, so polling fails and the grid keeps the job with a dash for
        // its state.
        using var offline = new MainForm(new AppServices(store, Repo.NewProtector(), new PipeClient("btd-test-yok")));
        offline.Pump("PollAsync");
        Assert.Equal("-", offline.Field<DataGridView>("_jobsGrid").Rows[0].Cells["State"].Value);
        Assert.StartsWith("Servise ulaşılamıyor", offline.Field<Label>("_jobsNotice").Text);
    }
}
