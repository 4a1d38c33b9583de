/*
 * Updater wraps one lazily created Velopack UpdateManager in static members. It reads the feed URL
 * and version from assembly metadata, checks for updates, keeps the last result as the pending
 * update and raises UpdateFound when a check finds one. A WinForms timer repeats checks in the
 * background, and UpdateNow runs a blocking check, download and apply for console use, returning
 * an exit code. UpdateForm shows at most one dialog for a found update; its button downloads with
 * progress, then applies and restarts, and closing the dialog cancels a running download. The
 * manager's source is read once, on first use.
 */
using System.Reflection;
using Velopack;

namespace Mivozo.App;

/// <summary>Velopack, wrapped for a tray app.</summary>
public static class Updater
{
    /// <summary>
    /// Created on first access through Manager and reused afterwards, so later changes to the
    /// environment variable do not affect it.
    /// </summary>
    static UpdateManager? _mgr;
    /// <summary>
    /// Result of the latest check. While it is non-null, background checks are skipped.
    /// </summary>
    static UpdateInfo? _pending;
    static System.Windows.Forms.Timer? _timer;

    /// <summary>
    /// Empty when there is no UpdateUrl metadata entry; if the environment variable is also unset,
    /// CheckAsync reports that no source is configured.
    /// </summary>
    public static string FeedUrl =>
        Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "UpdateUrl")?.Value ?? "";

    /// <summary>
    /// Drops build metadata after '+', so "1.4.2+abc123" becomes "1.4.2"; without the attribute the
    /// result is "dev".
    /// </summary>
    public static string Version =>
        Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion.Split('+')[0] ?? "dev";

    public static UpdateInfo? Available => _pending;
    public static event Action<UpdateInfo>? UpdateFound;

    /// <summary>
    /// The update source: the MIVOZO_UPDATE_SOURCE environment variable when set,
    /// otherwise the feed URL from the assembly metadata.
    /// </summary>
    public static string SourceDescription =>
        Environment.GetEnvironmentVariable("MIVOZO_UPDATE_SOURCE") is { Length: > 0 } s ? s : FeedUrl;

    static UpdateManager Manager => _mgr ??= new UpdateManager(SourceDescription);

    public static bool IsInstalled
    {
        // Any exception while creating or querying the manager counts as not installed, so this
        // getter never throws.
        get { try { return Manager.IsInstalled; } catch { return false; } }
    }

    /// <summary>
    /// The version of the running installation — NOT the version this build was
    /// compiled as. After an update the process stays alive, so anything read from the
    /// assembly would report the old version until the app is restarted; this always
    /// reports what is actually installed on disk.
    /// </summary>
    public static string CurrentVersion
    {
        get
        {
            // Falls back to the assembly version when the manager reports no version or throws.
            try { return Manager.CurrentVersion?.ToString() ?? Version; }
            catch { return Version; }
        }
    }

    /// <returns>
    /// (update, error). On a development build or with no configured source an
    /// error message is returned instead of an update.
    /// </returns>
    public static async Task<(UpdateInfo? Info, string? Error)> CheckAsync()
    {
        try
        {
            if (!IsInstalled)
                return (null, "Updates work in the installed app (this is a development build).");
            if (string.IsNullOrEmpty(SourceDescription))
                return (null, "No update source configured.");

            var info = await Manager.CheckForUpdatesAsync();
            // Overwritten even with null, so a check that finds nothing clears an earlier pending
            // update.
            _pending = info;
            if (info != null) UpdateFound?.Invoke(info);
            return (info, null);
        }
        catch (Exception e)
        {
            // Network and manager failures become the error text instead of propagating.
            return (null, e.Message);
        }
    }

    public static Task DownloadAsync(UpdateInfo info, Action<int>? progress, CancellationToken ct)
        => Manager.DownloadUpdatesAsync(info, progress, ct);

    public static void ApplyAndRestart(UpdateInfo info) =>
        Manager.ApplyUpdatesAndRestart(info.TargetFullRelease);

    /// <summary>
    /// Blocking console path with exit codes: 1 for an error, 2 when already on the latest version,
    /// 0 after applying.
    /// </summary>
    public static int UpdateNow()
    {
        var (info, err) = CheckAsync().GetAwaiter().GetResult();
        if (err != null) { Console.WriteLine("update: " + err); return 1; }
        if (info == null) { Console.WriteLine("update: " + CurrentVersion + " is the latest"); return 2; }

        Console.WriteLine($"update: {CurrentVersion} -> {info.TargetFullRelease.Version} " +
                          (info.DeltasToTarget.Length > 0 ? $"({info.DeltasToTarget.Length} delta(s))" : "(full)"));
        Manager.DownloadUpdatesAsync(info, _ => { }).GetAwaiter().GetResult();
        // Exits rather than restarting, unlike ApplyAndRestart, which the dialog uses.
        Manager.ApplyUpdatesAndExit(info.TargetFullRelease);
        return 0;
    }

    /// <summary>
    /// Background checks. Waits 15s after launch, then every 6h while running.
    /// Only takes effect in the installed app.
    /// </summary>
    public static void StartBackgroundChecks(Func<bool> enabled)
    {
        // On a development build no timer is created, so background checks never run.
        if (!IsInstalled) return;
        // The first tick fires 15 seconds after start.
        _timer = new System.Windows.Forms.Timer { Interval = 15000 };
        _timer.Tick += async (_, _) =>
        {
            // Every tick after the first is 21,600,000 ms (6 hours) apart; each later tick sets
            // the same value again.
            _timer!.Interval = (int)TimeSpan.FromHours(6).TotalMilliseconds;
            // enabled is read on every tick, so a changed setting applies at the next tick. Once
            // an update is pending, no further background checks run.
            if (enabled() && _pending == null) await CheckAsync();
        };
        _timer.Start();
    }
}

/// <summary>Styled "update available" dialog → download → restart.</summary>
public sealed class UpdateForm : Form
{
    /// <summary>
    /// The update that Go downloads and applies.
    /// </summary>
    readonly UpdateInfo _info;
    readonly ProgressBar _bar = new ProgressBar
    {
        Dock = DockStyle.Top, Height = 8, Style = ProgressBarStyle.Continuous, Visible = false,
    };
    readonly Label _status = new Label { Dock = DockStyle.Top, Height = 26, ForeColor = Theme.Muted };
    readonly PillButton _go = new PillButton("⤓", "Update now", Theme.Accent, 140) { Margin = new Padding(8, 0, 0, 0) },
        _later = new PillButton("", "Later", Theme.PanelLight, 90) { Margin = new Padding(8, 0, 0, 0) };
    /// <summary>
    /// Created for each download attempt and cancelled when the form closes.
    /// </summary>
    CancellationTokenSource? _cts;

    public static void ShowFor(UpdateInfo info, IWin32Window? owner = null)
    {
        // one dialog at a time
        var existing = Application.OpenForms.OfType<UpdateForm>().FirstOrDefault();
        // A second call only brings the open dialog forward and ignores the new info.
        if (existing != null) { existing.Activate(); return; }
        var f = new UpdateForm(info);
        if (owner != null) f.Show(owner); else f.Show();
        f.Activate();
    }

    UpdateForm(UpdateInfo info)
    {
        _info = info;
        Text = "Mivozo update";
        ClientSize = new Size(460, 230);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Theme.Dark; ForeColor = Theme.Text;
        Font = new Font("Segoe UI", 9.5f);
        TopMost = true;
        Theme.StyleTitleBar(this);

        var head = new Panel { Dock = DockStyle.Fill,
            Padding = new Padding(92, 22, 24, 0) };
        // The 92 px left padding leaves room for the 52 px logo drawn at x=24 (24 + 52 = 76).
        head.Paint += (_, e) =>
        {
            using var logo = Theme.Logo(52);
            e.Graphics.DrawImage(logo, 24, 24);
        };
        var title = new Label
        {
            Text = "A new version of Mivozo is available",
            Dock = DockStyle.Top, Height = 30,
            Font = new Font("Segoe UI", 12, FontStyle.Bold), ForeColor = Color.White,
        };
        // size for the upgrade the user is actually getting — a delta when one is offered
        var sizeBytes = info.DeltasToTarget.Length > 0
            ? info.DeltasToTarget.Sum(d => d.Size) : info.TargetFullRelease.Size;
        // Shown in MB with one decimal, so 3,145,728 bytes displays as 3.0 MB.
        var versions = new Label
        {
            Text = $"{Updater.CurrentVersion}  →  {info.TargetFullRelease.Version}     ({sizeBytes / 1024.0 / 1024.0:F1} MB" +
                   (info.DeltasToTarget.Length > 0 ? ", delta" : "") + ")",
            Dock = DockStyle.Top, Height = 28,
            Font = new Font("Segoe UI", 10.5f),
            ForeColor = Theme.AccentHot,
        };
        var note = new Label
        {
            Text = "Mivozo restarts after the update. Your captures and settings are kept.",
            Dock = DockStyle.Top, Height = 40, ForeColor = Theme.Muted,
        };

        // With Dock=Top, the control added last sits highest, so from the top down the order is
        // title, versions, note, bar, status.
        head.Controls.Add(_status);
        head.Controls.Add(_bar);
        head.Controls.Add(note);
        head.Controls.Add(versions);
        head.Controls.Add(title);
        Controls.Add(head);

        var bottom = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, Height = 54,
            FlowDirection = FlowDirection.RightToLeft, BackColor = Theme.Panel,
            Padding = new Padding(0, 10, 16, 0),
        };
        // The right-to-left flow places Later, added first, at the far right and Update now to its
        // left.
        bottom.Controls.Add(_later);
        bottom.Controls.Add(_go);
        Controls.Add(bottom);

        _later.Click += (_, _) => Close();
        _go.Click += async (_, _) => await Go();
        // Cancelling makes the pending download throw OperationCanceledException, which Go
        // ignores.
        FormClosing += (_, _) => _cts?.Cancel();
    }

    /// <summary>Starts the download immediately.</summary>
    internal Task StartUpdateAsync() => Go();

    async Task Go()
    {
        // Disabled so a second click cannot start a parallel download; it is re-enabled only after
        // a failure.
        _go.Enabled = false;
        _bar.Visible = true;
        _status.Text = "Downloading…";
        _cts = new CancellationTokenSource();
        try
        {
            // Progress updates are marshalled onto the UI thread with BeginInvoke, and the bar
            // value is clamped to 0–100.
            await Updater.DownloadAsync(_info, p => BeginInvoke(() =>
            {
                _bar.Value = Math.Clamp(p, 0, 100);
                _status.Text = $"Downloading… {p}%";
            }), _cts.Token);
            _status.Text = "Restarting…";
            // Forces the "Restarting…" text to paint before the apply-and-restart call runs.
            Refresh();
            Updater.ApplyAndRestart(_info);
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            _status.Text = "Update failed: " + e.Message;
            _status.ForeColor = Theme.Record;
            // Lets the user retry; the next attempt creates a fresh token source.
            _go.Enabled = true;
        }
    }
}
