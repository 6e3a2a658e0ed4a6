using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Xunit;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.Threading;
using AutoRipper.Views;

namespace AutoRipper.Tests;

/// <summary>Process-wide setup: the program's XDG config/data folders point at a private folder whose
/// settings file names private temp/movie/TV folders, the stand-in Telegram bot and room for parallel
/// transcoders, so no test touches the user's settings.</summary>
static class TestEnv
{
    public static readonly string Root = Directory.CreateTempSubdirectory("autoripper-tests-").FullName;
    public static readonly string Temp = Path.Combine(Root, "temp"), Movies = Path.Combine(Root, "movies"), Tv = Path.Combine(Root, "tv");
    /// <summary>The stubs/ folder of the running stand-ins (start.sh links its tools into /usr/local/bin).</summary>
    public static readonly string Stubs = Path.GetDirectoryName(File.ResolveLinkTarget("/usr/local/bin/makemkvcon", true)!.FullName)!;
    public static readonly int BotId = Random.Shared.Next(100_000_000, 999_999_999);
    public static readonly string BotToken = $"{BotId}:AAtest-{Guid.NewGuid():N}";
    public static string ChatId = "";

    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Root, true); } catch { } };
        using var http = new HttpClient();
        using var updates = JsonDocument.Parse(http.GetStringAsync($"https://api.telegram.org/bot{BotToken}/getUpdates").Result);
        ChatId = updates.RootElement.GetProperty("result")[0].GetProperty("message").GetProperty("chat").GetProperty("id").ToString();
        new AppSettings
        {
            TempFolder = Temp, MovieFolder = Movies, TVFolder = Tv, MaxConcurrentTranscodes = 50, MakeMKVPath = "makemkvcon",
            FileBotPath = "filebot", MkvMergePath = "mkvmerge", HandBrakePath = Path.Combine(Stubs, "HandBrakeCLI"),
            TelegramEnabled = true, TelegramBotToken = BotToken, TelegramChatId = ChatId,
            HasRunDependencySetup = true, CheckForDependencyUpdatesOnStartup = false
        }.Save();
    }

    /// <summary>Texts the Telegram stand-in recorded for this run's bot.</summary>
    public static string[] TelegramTexts()
    {
        var file = Path.Combine(Stubs, "run", "telegram-messages.jsonl");
        return !File.Exists(file) ? [] : File.ReadAllLines(file).Where(l => l.EndsWith('}')).Select(l => JsonDocument.Parse(l).RootElement)
            .Where(m => m.GetProperty("bot").GetInt32() == BotId).Select(m => m.GetProperty("text").GetString()!).ToArray();
    }

    public static (int Code, string Output) Run(string file, params string[] args)
    {
        var psi = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output + err.Result);
    }

    /// <summary>Puts a stand-in disc back into its drive.</summary>
    public static void CloseTray(string device) => Run("eject", "-t", device);
}

/// <summary>Tests in this collection run alone, after all the others.</summary>
[CollectionDefinition(nameof(Serial), DisableParallelization = true)]
public class Serial;

/// <summary>A headless Avalonia UI thread with the program's App (its theme), for the engine's dialogs.</summary>
static class Ui
{
    static readonly Lazy<Task> Started = new(() =>
    {
        var ready = new TaskCompletionSource();
        new Thread(() =>
        {
            AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = true }).SetupWithoutStarting();
            ready.SetResult();
            Dispatcher.UIThread.MainLoop(CancellationToken.None);
        }) { IsBackground = true }.Start();
        return ready.Task;
    });

    public static async Task Run(Func<Task> action)
    {
        await Started.Value;
        await Dispatcher.UIThread.InvokeAsync(action);
    }

    /// <summary>Waits (letting the UI thread run) until probe gives a value that is neither null nor false.</summary>
    public static async Task<T> Until<T>(Func<T?> probe, string what)
    {
        for (var end = DateTime.Now.AddSeconds(20); ; await Task.Delay(100))
        {
            if (probe() is { } found && !found.Equals(false)) return found;
            Assert.True(DateTime.Now < end, "timed out waiting for " + what);
        }
    }

    public static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>Runs a rip on the UI thread with a shown owner window. Like a user, it presses Select on
    /// the title-selection window (after ticking the titles tick picks, when given), or Cancel when
    /// cancel is set, and Cancel on the bonus-content window (no extras).</summary>
    public static async Task Rip(Func<Window, Task> rip, Func<TitleInfoViewModel, bool>? tick = null, bool cancel = false)
    {
        await Run(async () =>
        {
            var owner = new Window();
            owner.Show();
            var timer = new DispatcherTimer(TimeSpan.FromMilliseconds(500), DispatcherPriority.Normal, (_, _) =>
            {
                foreach (var dialog in owner.OwnedWindows.OfType<EpisodeSelectionWindow>().Where(w => w.IsVisible))
                {
                    bool extras = dialog.FindControl<TextBlock>("InstructionLabel")!.Text!.Contains("bonus");
                    if (!extras && tick != null)
                        foreach (var row in dialog.FindControl<ListBox>("TitlesListBox")!.Items.Cast<TitleInfoViewModel>())
                            row.IsSelected = tick(row);
                    Click(dialog.FindControl<Button>(extras || cancel ? "CancelButton" : "SelectButton")!);
                }
            });
            timer.Start();
            try { await rip(owner).WaitAsync(TimeSpan.FromMinutes(5)); }
            finally { timer.Stop(); owner.Close(); }
        });
    }
}
