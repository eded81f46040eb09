/*
 * Shows a window with two views: a live log fed by the service's pipe subscription, and a grid of
 * run history per job read from the config store. On Load it first fills the live box from the
 * tail of the newest backup log file, then starts a background loop that reconnects every 3
 * seconds. It also starts a 3-second timer that rebuilds the grid only when a fingerprint of the
 * job list and history files changes. Background callbacks reach the controls only through
 * BeginInvoke, and closing the form stops the timer and cancels the loop. Combo index 0 means all
 * jobs and index i means _jobs[i-1], an offset that every method reading or setting the selection
 * keeps.
 */
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using BackupToDriveService.Core.Config;
using BackupToDriveService.Core.Ipc;
using BackupToDriveService.Core.Models;

namespace BackupToDriveService.UI.Forms;

public class LogViewerForm : Form
{
    private readonly AppServices _services;

    /// <summary>
    /// Replaced, not mutated, by RefreshJobsFromDisk; combo item i+1 always mirrors _jobs[i].
    /// </summary>
    private List<BackupJob> _jobs;
    private readonly ComboBox _jobCombo;
    private readonly Button _refreshButton;
    /// <summary>
    /// A Windows Forms timer, so Tick runs on the UI thread; started in Load and stopped in
    /// FormClosed.
    /// </summary>
    private readonly System.Windows.Forms.Timer _historyTimer = new() { Interval = 3000 };
    /// <summary>
    /// Empty until Load computes the first signature, so the poll compares against the state the
    /// constructor already loaded.
    /// </summary>
    private string _historySignature = string.Empty;

    private readonly RichTextBox _liveLogBox;
    private readonly DataGridView _historyGrid;
    private readonly Label _liveStatusLabel;
    /// <summary>
    /// Null until Load calls StartLiveLog; cancelled on FormClosed to end the reconnect loop.
    /// </summary>
    private CancellationTokenSource? _logCts;

    private const int ReconnectDelayMs = 3000;
    /// <summary>
    /// Once exceeded, AppendLine drops the oldest 500 lines in one go, e.g. 2001 lines become 1501,
    /// so trimming does not run on every append.
    /// </summary>
    private const int MaxLiveLogLines = 2000;
    /// <summary>
    /// Only this many bytes from the end of the log file are read for the prefill.
    /// </summary>
    private const int PrefillMaxBytes = 256 * 1024;
    private const int PrefillMaxLines = 300;
    private const string TimestampFormat = "dd.MM.yyyy HH:mm:ss";

    /// <summary>
    /// Carried between AppendFileLine calls so continuation lines inherit the color of the last
    /// matched line.
    /// </summary>
    private Color _lastFileLineColor = Color.Gainsboro;

    /// <summary>
    /// WM_SETREDRAW, sent through SendMessage to suspend painting during the bulk prefill.
    /// </summary>
    private const int WmSetRedraw = 0x000B;

    [DllImport("user32.dll")]
    private static extern int SendMessage(IntPtr hWnd, int msg, bool wParam, IntPtr lParam);

    public LogViewerForm(AppServices services, List<BackupJob> jobs, Guid? initialJobId)
    {
        _services = services;
        _jobs = jobs;

        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "Log Görüntüleyici";
        Width = 900;
        Height = 640;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = UiTheme.BgLight;

        _jobCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
        _refreshButton = new Button { Text = "Yenile", AutoSize = true };

        var jobPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false,
            Padding = new Padding(8)
        };
        jobPanel.Controls.Add(new Label { Text = "Görev (geçmiş için):", AutoSize = true, Padding = new Padding(0, 6, 6, 0) });
        jobPanel.Controls.Add(_jobCombo);
        jobPanel.Controls.Add(_refreshButton);

        _liveLogBox = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, Font = new Font("Consolas", 9f), BackColor = Color.Black, ForeColor = Color.Gainsboro };
        _historyGrid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, AllowUserToAddRows = false };
        _liveStatusLabel = new Label { Text = "Canlı Log", Dock = DockStyle.Top, AutoSize = true };

        var split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Horizontal,
            SplitterDistance = 320
        };
        split.Panel1.Controls.Add(_liveLogBox);
        _liveStatusLabel.Font = new Font(Font, FontStyle.Bold);
        split.Panel1.Controls.Add(_liveStatusLabel);
        split.Panel2.Controls.Add(_historyGrid);
        split.Panel2.Controls.Add(new Label { Text = "Çalıştırma Geçmişi", Dock = DockStyle.Top, AutoSize = true, Font = new Font(Font, FontStyle.Bold) });

        Controls.Add(split);
        Controls.Add(jobPanel);

        _historyGrid.Columns.Add("JobName", "Görev");
        _historyGrid.Columns.Add("StartedAt", "Başladı");
        _historyGrid.Columns.Add("FinishedAt", "Bitti");
        _historyGrid.Columns.Add("Attempts", "Deneme");
        _historyGrid.Columns.Add("Result", "Sonuç");
        _historyGrid.Columns.Add("ZipSize", "Zip Boyutu");
        _historyGrid.Columns.Add("Error", "Hata / Uyarı");

        GridStateStore.Attach(_historyGrid, "LogViewer.History");

        _jobCombo.Items.Add("(Tüm loglar)");
        foreach (var j in _jobs)
        {
            _jobCombo.Items.Add(j.Name);
        }

        // FindIndex gives -1 when no id is passed or it is not found, which selects "(Tüm
        // loglar)"; e.g. an id matching _jobs[2] selects index 3.
        var preselect = initialJobId.HasValue ? _jobs.FindIndex(j => j.Id == initialJobId.Value) : -1;
        _jobCombo.SelectedIndex = preselect >= 0 ? preselect + 1 : 0;

        // Subscribed only after the initial selection, so setting SelectedIndex above does not
        // trigger a load; LoadHistory is called explicitly at the end.
        _jobCombo.SelectedIndexChanged += OnJobComboChanged;
        // Unlike the timer, the button always rebuilds the grid, even if nothing changed.
        _refreshButton.Click += (_, _) => { RefreshJobsFromDisk(); LoadHistory(); };
        _historyTimer.Tick += (_, _) => ReloadHistoryIfChanged();
        Load += (_, _) =>
        {
            // Prefill runs before the stream starts so the file tail and separator sit above any
            // live lines.
            PrefillFromLogFile();
            StartLiveLog();

            _historySignature = ComputeHistorySignature();
            _historyTimer.Start();
        };
        FormClosed += (_, _) =>
        {
            _historyTimer.Stop();
            _logCts?.Cancel();
        };

        FormStateStore.Attach(this, "LogViewer", rememberLocation: false);
        LoadHistory();
    }

    /// <summary>
    /// Repositions this form so it sits immediately to the <paramref name="owner"/>'s side,
    /// instead of its CenterParent spot.
    /// </summary>
    public void PositionBeside(Form owner)
    {
        StartPosition = FormStartPosition.Manual;

        var workArea = Screen.FromControl(owner).WorkingArea;

        var width = Math.Min(Width, workArea.Width);
        var height = Math.Min(Height, workArea.Height);
        Size = new Size(width, height);

        var gap = UiTheme.Scale(this, 8);

        var rightX = owner.Right + gap;
        var leftX = owner.Left - gap - width;
        // Prefers the owner's right side, then its left, else flush with the work area's right
        // edge; e.g. owner.Right 1000, gap 8, width 900, work area right 1920: 1908 <= 1920, so x
        // = 1008.
        var x = rightX + width <= workArea.Right ? rightX : leftX >= workArea.Left ? leftX : workArea.Right - width;

        // Math.Max keeps Clamp's upper bound from falling below its lower bound, which Math.Clamp
        // would reject.
        var y = Math.Clamp(owner.Top, workArea.Top, Math.Max(workArea.Top, workArea.Bottom - height));
        x = Math.Clamp(x, workArea.Left, Math.Max(workArea.Left, workArea.Right - width));

        Location = new Point(x, y);
    }

    /// <summary>
    /// The Config window can add/rename jobs while this is open — without this, <c>_jobs</c>
    /// (and the per-job history filter) would stay frozen on whatever it was when opened.
    /// </summary>
    private void RefreshJobsFromDisk()
    {
        var freshJobs = _services.ConfigStore.LoadJobs();
        // Compares id+name pairs in order, so any add, remove, rename or reorder rebuilds the
        // combo; otherwise it returns without touching the selection.
        if (freshJobs.Select(j => j.Id.ToString() + j.Name).SequenceEqual(_jobs.Select(j => j.Id.ToString() + j.Name)))
        {
            return;
        }

        // The selected job's Id is captured before _jobs is swapped, so the selection follows that
        // job even if its index moves; if the job is gone, "all" is selected.
        var selectedId = _jobCombo.SelectedIndex > 0 && _jobCombo.SelectedIndex - 1 < _jobs.Count
            ? _jobs[_jobCombo.SelectedIndex - 1].Id
            : (Guid?)null;

        _jobs = freshJobs;

        // BeginUpdate/EndUpdate stop the combo from repainting during the rebuild. The grid is not
        // reloaded here; callers call LoadHistory afterwards.
        _jobCombo.BeginUpdate();

        // Changing SelectedIndex while items are being (re)built would fire SelectedIndexChanged
        // -> LoadHistory against a half-populated list; suppress that while rebuilding.
        _jobCombo.SelectedIndexChanged -= OnJobComboChanged;
        _jobCombo.Items.Clear();
        _jobCombo.Items.Add("(Tüm loglar)");
        foreach (var j in _jobs)
        {
            _jobCombo.Items.Add(j.Name);
        }

        var preselect = selectedId.HasValue ? _jobs.FindIndex(j => j.Id == selectedId.Value) : -1;
        _jobCombo.SelectedIndex = preselect >= 0 ? preselect + 1 : 0;
        _jobCombo.SelectedIndexChanged += OnJobComboChanged;
        _jobCombo.EndUpdate();
    }

    private void OnJobComboChanged(object? sender, EventArgs e) => LoadHistory();

    private void ReloadHistoryIfChanged()
    {
        // Jobs are refreshed first so the signature reflects the current list. Since the signature
        // includes each job's name and id-based path, any job-list change also changes it and
        // triggers a reload.
        RefreshJobsFromDisk();

        var signature = ComputeHistorySignature();
        if (signature == _historySignature)
        {
            return;
        }

        _historySignature = signature;
        LoadHistory();
    }

    /// <summary>
    /// A cheap fingerprint of the job names and per-job history files (mtime+length), so the
    /// periodic poll can skip re-reading/re-building the grid when nothing changed.
    /// </summary>
    private string ComputeHistorySignature()
    {
        var parts = new List<string>();
        foreach (var j in _jobs)
        {
            var path = AppPaths.HistoryFile(j.Id);
            var f = new FileInfo(path);
            // A missing file gets a "-" marker, so its later creation changes the signature.
            parts.Add(f.Exists ? $"{j.Name}:{path}:{f.LastWriteTimeUtc.Ticks}:{f.Length}" : $"{j.Name}:{path}:-");
        }

        return string.Join("|", parts);
    }

    private void LoadHistory()
    {
        // The bounds check makes a stale index fall back to all jobs rather than throw.
        var selectedJob = _jobCombo.SelectedIndex > 0 && _jobCombo.SelectedIndex - 1 < _jobs.Count
            ? new[] { _jobs[_jobCombo.SelectedIndex - 1] }
            : _jobs.ToArray();

        // Entries from every selected job are merged into one list, newest StartedAt first.
        var rows = selectedJob
            .SelectMany(job => _services.ConfigStore.LoadHistory(job.Id).Select(entry => (Job: job.Name, Entry: entry)))
            .OrderByDescending(x => x.Entry.StartedAt)
            .ToList();

        // The current row is restored by position, not by entry, so after new rows are inserted at
        // the top the highlight may land on a different run.
        var previousCurrentRow = _historyGrid.CurrentCell?.RowIndex ?? -1;
        _historyGrid.Rows.Clear();

        foreach (var (jobName, entry) in rows)
        {
            _historyGrid.Rows.Add(
                jobName,
                entry.StartedAt.ToString(TimestampFormat),
                entry.FinishedAt.ToString(TimestampFormat),
                entry.AttemptCount,
                DescribeResult(entry.Result),
                FormatBytes(entry.ZipSizeBytes),
                entry.ErrorMessage ?? (entry.Warning != null ? "UYARI: " + entry.Warning : string.Empty));
        }

        if (previousCurrentRow >= 0 && previousCurrentRow < _historyGrid.Rows.Count)
        {
            _historyGrid.CurrentCell = _historyGrid.Rows[previousCurrentRow].Cells[0];
        }
    }

    /// <summary>
    /// Values not listed fall back to the enum member's name.
    /// </summary>
    internal static string DescribeResult(RunResult result) => result switch
    {
        RunResult.Success => "Başarılı",
        RunResult.Failed => "Başarısız",
        RunResult.DiskSpaceAlert => "Disk alanı yetersiz",
        RunResult.Cancelled => "İptal edildi",
        RunResult.Skipped => "Lisans nedeniyle çalışmadı",
        _ => result.ToString()
    };

    private static string FormatBytes(long bytes)
    {
        // Zero or negative sizes show as "-".
        if (bytes <= 0)
        {
            return "-";
        }

        string[] units = { "B", "KB", "MB", "GB" };
        double value = bytes;
        var unitIndex = 0;
        // Divides by 1024 until below 1024 or at GB; e.g. 1536 gives "1.5 KB", and sizes past GB
        // stay in GB.
        while (value >= 1024 && unitIndex < units.Length - 1)
        {
            value /= 1024;
            unitIndex++;
        }

        return $"{value:0.##} {units[unitIndex]}";
    }

    private void StartLiveLog()
    {
        _logCts = new CancellationTokenSource();
        // The loop runs on the thread pool; every UI change it makes goes through BeginInvoke in
        // SetLiveStatus and OnLogEvent.
        _ = Task.Run(() => RunLiveLogLoopAsync(_logCts.Token));
    }

    private async Task RunLiveLogLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            SetLiveStatus("Bağlanılıyor...", Color.DarkGoldenrod);

            var connected = false;
            // Awaits until the subscription ends; the callback flips connected, which decides
            // which failure text is shown below.
            await _services.PipeClient.SubscribeLogsAsync(OnLogEvent, ct, () =>
            {
                connected = true;
                SetLiveStatus("Bağlı - canlı akış açık", Color.Green);
            });

            // On cancellation it exits without writing a status to a closing form.
            if (ct.IsCancellationRequested)
            {
                return;
            }

            SetLiveStatus(connected
                ? "Bağlantı koptu - yeniden bağlanılıyor..."
                : "Servise bağlanılamadı (servis çalışmıyor olabilir) - yeniden denenecek...", Color.Firebrick);

            try
            {
                // Cancelling the token during the wait throws OperationCanceledException, which
                // ends the loop.
                await Task.Delay(ReconnectDelayMs, ct);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    private void SetLiveStatus(string text, Color color)
    {
        if (IsDisposed)
        {
            return;
        }

        try
        {
            // BeginInvoke posts without waiting, so the background loop never blocks on the UI
            // thread.
            BeginInvoke(() =>
            {
                _liveStatusLabel.Text = "Canlı Log — " + text;
                _liveStatusLabel.ForeColor = color;
            });
        }
        catch (ObjectDisposedException)
        {
            // Form was closed between the IsDisposed check and BeginInvoke — nothing to update.
        }
        catch (InvalidOperationException)
        {
            // Window handle not created / already destroyed — same benign race.
        }
    }

    private void OnLogEvent(PipeLogEvent evt)
    {
        if (IsDisposed)
        {
            return;
        }

        try
        {
            // Formatting and color choice run inside the posted delegate, on the UI thread.
            BeginInvoke(() => AppendLine($"[{evt.Timestamp.ToString(TimestampFormat)}] {evt.Level}: {evt.Message}", ColorForLevel(evt.Level)));
        }
        catch (ObjectDisposedException)
        {
            // Form was closed between the IsDisposed check and BeginInvoke — nothing to update.
        }
        catch (InvalidOperationException)
        {
            // Window handle not created / already destroyed — same benign race.
        }
    }

    private void AppendLine(string text, Color color, bool scroll = true)
    {
        // Moving the selection to the end before setting SelectionColor makes the color apply only
        // to the appended text.
        _liveLogBox.SelectionStart = _liveLogBox.TextLength;
        _liveLogBox.SelectionColor = color;
        _liveLogBox.AppendText(text + Environment.NewLine);

        if (scroll)
        {
            _liveLogBox.ScrollToCaret();
        }

        if (_liveLogBox.Lines.Length > MaxLiveLogLines)
        {
            _liveLogBox.Lines = _liveLogBox.Lines.Skip(500).ToArray();
        }
    }

    /// <summary>
    /// Callers pair false and true in try/finally so painting is always re-enabled.
    /// </summary>
    private void SetRedraw(bool enabled)
    {
        // Without a handle there is no window to send the message to.
        if (!_liveLogBox.IsHandleCreated)
        {
            return;
        }

        SendMessage(_liveLogBox.Handle, WmSetRedraw, enabled, IntPtr.Zero);
        if (enabled)
        {
            // Invalidate and Update force one repaint after painting is turned back on, since the
            // suppressed updates were never drawn.
            _liveLogBox.Invalidate();
            _liveLogBox.Update();
        }
    }

    /// <summary>
    /// Accepts both full level names and the three-letter abbreviations that AppendFileLine passes
    /// from file lines; anything else uses the default color.
    /// </summary>
    private static Color ColorForLevel(string? level) => level switch
    {
        "Error" or "Fatal" or "ERR" or "FTL" => Color.IndianRed,
        "Warning" or "WRN" => Color.Khaki,
        _ => Color.Gainsboro
    };

    /// <summary>
    /// Pre-fills the live box from the tail of the newest backup log file on disk — the
    /// service might've been started before this form was opened (or not started at all),
    /// in which case the pipe's live-stream would otherwise show nothing.
    /// </summary>
    private void PrefillFromLogFile()
    {
        try
        {
            if (!Directory.Exists(AppPaths.LogsFolder))
            {
                return;
            }

            // Picks the most recently written backup-*.log file in the logs folder.
            var newest = new DirectoryInfo(AppPaths.LogsFolder).GetFiles("backup-*.log")
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .FirstOrDefault();

            if (newest == null)
            {
                return;
            }

            // Sharing ReadWrite and Delete lets the file be read while another process still
            // writes to it or removes it.
            using var fs = new FileStream(newest.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var seekedPastStart = fs.Length > PrefillMaxBytes;
            if (seekedPastStart)
            {
                // Seeking to the last 256 KB can land mid-line, so the first partial line is read
                // and discarded below.
                fs.Seek(-PrefillMaxBytes, SeekOrigin.End);
            }

            using var reader = new StreamReader(fs);
            if (seekedPastStart)
            {
                reader.ReadLine();
            }

            var all = new List<string>();
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                all.Add(line);
            }

            // Keeps only the last 300 lines; e.g. 1000 read lines skip the first 700.
            var tail = all.Skip(Math.Max(0, all.Count - PrefillMaxLines)).ToList();

            // Painting is suspended so hundreds of appends do not each redraw the box.
            SetRedraw(false);
            try
            {
                foreach (var l in tail)
                {
                    AppendFileLine(l);
                }

                // Separates the finished run's output from whatever comes next in the live box.
                if (all.Count > 0)
                {
                    AppendLine("──────── canlı akış ────────", Color.SteelBlue, scroll: false);
                }
            }
            finally
            {
                SetRedraw(true);
            }

            // Lines were appended with scroll off, so one scroll to the end happens here.
            _liveLogBox.SelectionStart = _liveLogBox.TextLength;
            _liveLogBox.ScrollToCaret();
        }
        catch (Exception ex)
        {
            // Any read failure is shown as a line in the box instead of being thrown, so Load
            // still goes on to start the live stream.
            AppendLine("(geçmiş log dosyası okunamadı: " + ex.Message + ")", Color.Khaki);
        }
    }

    private void AppendFileLine(string line)
    {
        var match = FileLinePattern.Match(line);
        if (!match.Success)
        {
            // Continuation lines (multi-line messages, stack traces) keep the color of the
            // last primary "[LEVEL]" line.
            AppendLine(line, _lastFileLineColor, scroll: false);
            return;
        }

        // Group 1 is the timestamp without fractional seconds, group 2 the bracketed level token,
        // group 3 the message.
        var level = match.Groups[2].Value;
        _lastFileLineColor = ColorForLevel(level);
        AppendLine($"[{FormatFileTimestamp(match.Groups[1].Value)}] {LevelName(level)}: {match.Groups[3].Value}", _lastFileLineColor, scroll: false);
    }

    // Reformats the file's timestamp to the same display format as the live log and the history grid.
    private static string FormatFileTimestamp(string raw) =>
        DateTime.TryParseExact(raw, "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture,
                               System.Globalization.DateTimeStyles.None, out var dt)
            ? dt.ToString(TimestampFormat)
            : raw;

    /// <summary>
    /// Expands file abbreviations to full names; unknown tokens pass through unchanged.
    /// </summary>
    private static string LevelName(string abbreviation) => abbreviation switch
    {
        "INF" => "Information",
        "WRN" => "Warning",
        "ERR" => "Error",
        "FTL" => "Fatal",
        "DBG" => "Debug",
        "VRB" => "Verbose",
        _ => abbreviation
    };

    /// <summary>
    /// Matches a line shaped as "yyyy-MM-dd HH:mm:ss.fff", then any text without '[', then "[LEVEL]
    /// message". The fraction is matched but not captured, so FormatFileTimestamp gets whole
    /// seconds only.
    /// </summary>
    private static readonly Regex FileLinePattern =
        new(@"^(\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2})\.\d+ [^\[]*\[(\w+)\] (.*)$", RegexOptions.Compiled);
}
