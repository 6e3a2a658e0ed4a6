/*
 * Keeps the user's settings in memory and stores them as indented JSON at a path supplied by the
 * platform service. Load returns the stored settings, or a new default instance when the file is
 * missing, holds the JSON literal null, or fails to read or parse. Either way, empty movie and TV
 * folders are then filled in from the user profile. Load and Save write any exception message to
 * the console and do not rethrow it, so callers get no sign that a call failed.
 */
using System;
using System.IO;
using System.Text.Json;
using AutoRipper.Services;

namespace AutoRipper;
    public class AppSettings
    {
    /// <summary>
    /// Static initializers run in the order they are written, so this field must stay above
    /// SettingsPath, which calls into it.
    /// </summary>
    private static readonly IPlatformService _platformService = PlatformServiceFactory.GetPlatformService();
    private static readonly string SettingsPath = _platformService.GetSettingsPath();
        

    public bool SkipFileBot { get; set; } = false;

        // Core tool paths - can be empty if user doesn't want certain features
        public string MakeMKVPath { get; set; } = "";
        public string HandBrakePath { get; set; } = "";
        public string FileBotPath { get; set; } = "";
        public string MkvMergePath { get; set; } = "";

        // Default output folders
        public string MovieFolder { get; set; } = "";
        public string TVFolder { get; set; } = "";

        public int MaxConcurrentTranscodes { get; set; } = 1;

        public string TempFolder { get; set; } = String.Empty;

        // Telegram notification settings
        public bool TelegramEnabled { get; set; } = false;
        public string TelegramBotToken { get; set; } = "";
        public string TelegramChatId { get; set; } = "";

        // FileBot patterns
        public string FileBotTVPattern { get; set; } = "{n}/Season {s}/{n} - {s00e00} - {t}";
        public string FileBotMoviePattern { get; set; } = "{n} ({y})/{n} ({y})";
        
        // Update settings
        public bool DoNotAskForUpdates { get; set; } = false;
    public string LastPromptedVersion { get; set; } = "";

    // Dependency auto-update settings
    public bool CheckForDependencyUpdatesOnStartup { get; set; } = true;
    // Per-dependency "don't remind me" entries, keyed by dependency.
    public System.Collections.Generic.Dictionary<string, string> DependencyReminderSkip { get; set; } = new();

    /// <summary>
    /// Field initializers run before this empty body, so any property missing from the JSON keeps
    /// the default declared above.
    /// </summary>
    public AppSettings()
        {
        }

    // VLC/MPV preview playback
    public string VlcPath { get; set; }
    /// <summary>
    /// These two have no initializer, so they stay null rather than empty when they are not set or
    /// not in the file.
    /// </summary>
    public string MpvPath { get; set; }

    // Seconds to offset where the preview starts within the title.
    public int PreviewStartOffsetSeconds { get; set; }

    // Set to true once the user has gone through the dependency setup flow.
    public bool HasRunDependencySetup { get; set; } = false;

    public static AppSettings Load()
        {
            try
            {
                if (File.Exists(SettingsPath))
                {
                    var json = File.ReadAllText(SettingsPath);
                    // Malformed JSON throws and is caught below, while a file holding only null
                    // gives null and falls through to the defaults.
                    var settings = JsonSerializer.Deserialize<AppSettings>(json);
                    if (settings != null)
                    {
                        // Folders that were saved empty are filled in again on every load.
                        settings.SetDefaultPaths();
                        return settings;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error loading settings: {ex.Message}");
            }

            // The fallback settings are not written to disk here, only when Save is later called.
            var defaultSettings = new AppSettings();
            defaultSettings.SetDefaultPaths();
            return defaultSettings;
        }

        public void Save()
        {
            try
            {
                var options = new JsonSerializerOptions { WriteIndented = true };
                var json = JsonSerializer.Serialize(this, options);
                
                // Ensure directory exists
                var dir = Path.GetDirectoryName(SettingsPath);
                // GetDirectoryName can return null or an empty string, for example for a bare file
                // name, and then there is no folder to create.
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                
                // The whole file is replaced on each call, so every property is written each time.
                File.WriteAllText(SettingsPath, json);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error saving settings: {ex.Message}");
            }
        }

        private void SetDefaultPaths()
        {
            if (string.IsNullOrEmpty(MovieFolder))
            {
                var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                // For example, a profile folder of /home/u gives /home/u/Movies.
                MovieFolder = System.IO.Path.Combine(userProfile, "Movies");
            }
            
            if (string.IsNullOrEmpty(TVFolder))
            {
                var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                TVFolder = System.IO.Path.Combine(userProfile, "TV Shows");
            }
        }
    }
