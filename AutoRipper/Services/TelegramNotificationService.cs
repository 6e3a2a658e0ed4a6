/*
 * Sends rip-completion messages and setup checks to a chat through the Telegram Bot API over one
 * shared HttpClient. Token, chat id and enabled flag are read from AppSettings when the service is
 * constructed, and SaveSettings replaces them together; each request builds its URL from the
 * current token. The two completion notifiers post form-encoded sendMessage requests and only log
 * failures. TestConnection, GetChatIdFromBot and ValidateBotToken instead return a success flag
 * and a message for display. GetChatIdFromBot and ValidateBotToken need only a token, while
 * TestConnection and the notifiers need both token and chat id.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace AutoRipper.Services;

public class TelegramNotificationService
{
    private readonly HttpClient _httpClient;
    private string? _botToken;
    private string? _chatId;
    private bool _isEnabled;

    public TelegramNotificationService()
    {
        _httpClient = new HttpClient();
        // A 30-second limit bounds every call on this client; when it expires the request is
        // cancelled, which GetChatIdFromBot reports as a timeout.
        _httpClient.Timeout = TimeSpan.FromSeconds(30);
        LoadSettings();
    }

    /// <summary>
    /// Null and empty both count as missing, so values saved as null or loaded as empty strings
    /// both leave the service unconfigured.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrEmpty(_botToken) && !string.IsNullOrEmpty(_chatId);
    /// <summary>
    /// Notifiers send only when the flag is on and both values exist; TestConnection checks
    /// IsConfigured alone, so it works before notifications are enabled.
    /// </summary>
    public bool IsEnabled => _isEnabled && IsConfigured;

    private void LoadSettings()
    {
        var settings = AppSettings.Load();
        // Missing stored values become empty strings here, which IsConfigured treats as not
        // configured.
        _botToken = settings.TelegramBotToken ?? "";
        _chatId = settings.TelegramChatId ?? "";
        _isEnabled = settings.TelegramEnabled;
    }

    public void SaveSettings(string? botToken, string? chatId, bool enabled)
    {
        // Reloads the stored settings and changes only the three Telegram fields before saving, so
        // other settings in the file keep their values.
        var settings = AppSettings.Load();
        settings.TelegramBotToken = botToken;
        settings.TelegramChatId = chatId;
        settings.TelegramEnabled = enabled;
        settings.Save();
        
        // Fields are updated after Save, so if Save throws, the in-memory values stay as they
        // were.
        _botToken = botToken;
        _chatId = chatId;
        _isEnabled = enabled;
    }

    public async Task<(bool success, string message)> TestConnection()
    {
        if (!IsConfigured)
            return (false, "Bot token or chat ID not configured");

        try
        {
            // SendMessage catches its own errors, so the result here is normally its tuple,
            // including Telegram's error description on failure.
            return await SendMessage("AutoRipper test message - your notifications are working!");
        }
        catch (Exception ex)
        {
            return (false, $"Test failed: {ex.Message}");
        }
    }

    public async Task SendRipCompleteNotification(string title, bool isTV, string? discNumber = "", int? season = null)
    {
        if (!IsEnabled)
            return;

        // Season and disc number are used only for TV. For example, title "Show", season 2 and
        // disc "1" give "Show Season 2 Disc 1 has finished ripping!"; a disc number without a
        // season falls back to the title alone.
        string message;
        if (isTV)
        {
            if (season.HasValue && !string.IsNullOrEmpty(discNumber))
            {
                message = $"{title} Season {season} Disc {discNumber} has finished ripping!";
            }
            else if (season.HasValue)
            {
                message = $"{title} Season {season} has finished ripping!";
            }
            else
            {
                message = $"{title} has finished ripping!";
            }
        }
        else
        {
            message = $"{title} has finished ripping!";
        }

        try
        {
            var url = $"https://api.telegram.org/bot{_botToken}/sendMessage";
            var content = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("chat_id", _chatId!),
                new KeyValuePair<string, string>("text", message),
                new KeyValuePair<string, string>("parse_mode", "HTML")
            });

            var response = await _httpClient.PostAsync(url, content);
            // A non-success status throws here and lands in the catch below, so callers never see
            // a failed notification.
            response.EnsureSuccessStatusCode();
        }
        catch (Exception ex)
        {
            // Silently fail - don't interrupt the ripping process
            Console.WriteLine($"Telegram notification failed: {ex.Message}");
        }
    }

    public async Task SendMultiMovieRipCompleteNotification(List<(string title, string year)> movies)
    {
        if (!IsEnabled)
            return;

        // An empty list sends nothing.
        if (movies.Count == 0)
            return;

        string message;
        if (movies.Count == 1)
        {
            message = $"{movies[0].title} ({movies[0].year}) has finished ripping!";
        }
        else if (movies.Count == 2)
        {
            message = $"{movies[0].title} ({movies[0].year}) and {movies[1].title} ({movies[1].year}) have finished ripping!";
        }
        else
        {
            // With three or more titles, all but the last are joined with commas and ", and" comes
            // before the last. For A (2001), B (2002), C (2003) this gives "A (2001), B (2002),
            // and C (2003) have finished ripping!".
            var titles = movies.Select(m => $"{m.title} ({m.year})").ToList();
            message = string.Join(", ", titles.Take(movies.Count - 1)) + $", and {titles[movies.Count - 1]} have finished ripping!";
        }

        try
        {
            var url = $"https://api.telegram.org/bot{_botToken}/sendMessage";
            var content = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("chat_id", _chatId!),
                new KeyValuePair<string, string>("text", message),
                new KeyValuePair<string, string>("parse_mode", "HTML")
            });

            var response = await _httpClient.PostAsync(url, content);
            response.EnsureSuccessStatusCode();
        }
        catch (Exception ex)
        {
            // Silently fail - don't interrupt the ripping process
            Console.WriteLine($"Telegram notification failed: {ex.Message}");
        }
    }

    private async Task<(bool success, string message)> SendMessage(string text)
    {
        try
        {
            var url = $"https://api.telegram.org/bot{_botToken}/sendMessage";
            var json = JsonSerializer.Serialize(new
            {
                chat_id = _chatId,
                text = text,
                parse_mode = "HTML"
            });

            // Unlike the notifiers, this request sends a JSON body rather than form fields.
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var response = await _httpClient.PostAsync(url, content);
            // The body is read before the status is checked so it can go into the error message.
            var responseText = await response.Content.ReadAsStringAsync();

            if (response.IsSuccessStatusCode)
            {
                return (true, "Message sent successfully");
            }
            
            // Parse common Telegram API error messages
            try
            {
                // A failed response is searched for Telegram's description field. If the body
                // isn't JSON or lacks that field, the parse error is ignored and the status plus
                // raw body are returned below.
                using var doc = JsonDocument.Parse(responseText);
                if (doc.RootElement.TryGetProperty("description", out var desc))
                {
                    return (false, desc.GetString()!);
                }
            }
            catch { }
            
            return (false, $"Failed with status {response.StatusCode}: {responseText}");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    public async Task<(bool success, string? chatId, string message)> GetChatIdFromBot()
    {
        if (string.IsNullOrEmpty(_botToken))
        {
            return (false, null, "Bot token not set");
        }
        
        try
        {
            // Trim any whitespace from token
            var cleanToken = _botToken.Trim();
            // getUpdates returns recent updates sent to the bot, and the chat id is taken from
            // those, which is why the user must message the bot first.
            var url = $"https://api.telegram.org/bot{cleanToken}/getUpdates";
            var response = await _httpClient.GetAsync(url);
            var responseText = await response.Content.ReadAsStringAsync();
            
            if (!response.IsSuccessStatusCode)
            {
                var description = "";
                // Parse common Telegram API error messages
                try
                {
                    using var errorDoc = JsonDocument.Parse(responseText);
                    if (errorDoc.RootElement.TryGetProperty("description", out var desc))
                    {
                        description = desc.GetString();
                    }
                }
                catch
                {
                    // When the error body isn't JSON, only its first 200 characters are kept; a
                    // 500-character page keeps characters 0 to 199.
                    description = responseText.Length > 200 ? responseText.Substring(0, 200) : responseText;
                }

                // A 401 or 404 status, or either phrase in the description, is reported as a bad
                // token.
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized || 
                    response.StatusCode == System.Net.HttpStatusCode.NotFound ||
                    description.Contains("Not Found") ||
                    description.Contains("Unauthorized"))
                {
                    return (false, null, "Invalid bot token. Please check your token and try again.");
                }
                return (false, null, $"Failed to connect to bot. Status: {response.StatusCode}. {description}");
            }
            
            using var doc = JsonDocument.Parse(responseText);
            
            // A missing or false ok field is treated as an API error even when the HTTP status was
            // a success.
            if (!doc.RootElement.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
            {
                return (false, null, "Bot API returned an error. Check your token.");
            }
            
            if (!doc.RootElement.TryGetProperty("result", out var result))
            {
                return (false, null, "No messages found. Please send /start to your bot first.");
            }
            
            // Look for the most recent message from any chat
            string? foundChatId = null;
            string? foundUsername = null;
            
            // Each update with message.chat.id overwrites the previous find, so the last such
            // update in the array decides the chat id. Updates without a message are skipped.
            foreach (var update in result.EnumerateArray())
            {
                if (update.TryGetProperty("message", out var msg) && 
                    msg.TryGetProperty("chat", out var chat) && 
                    chat.TryGetProperty("id", out var id))
                {
                    foundChatId = id.ToString();
                    
                    // Get the username for feedback
                    if (msg.TryGetProperty("from", out var from))
                    {
                        // username is preferred; first_name is used only when the sender has no
                        // username.
                        if (from.TryGetProperty("username", out var username))
                        {
                            foundUsername = username.GetString();
                        }
                        else if (from.TryGetProperty("first_name", out var firstName))
                        {
                            foundUsername = firstName.GetString();
                        }
                    }
                }
            }
            
            // An empty result array, or one with no chat messages, ends here.
            if (string.IsNullOrEmpty(foundChatId))
            {
                return (false, null, "No messages found. Please:\n1. Open Telegram\n2. Search for your bot\n3. Send /start to your bot\n4. Then click 'Get Chat ID' again");
            }
            
            return (true, foundChatId, foundUsername != null ? $"Found chat with {foundUsername}" : "Chat ID found!");
        }
        catch (HttpRequestException ex)
        {
            // Network failures and the client timeout get their own messages before the general
            // catch.
            return (false, null, $"Network error: {ex.Message}\nCheck your internet connection.");
        }
        catch (TaskCanceledException)
        {
            return (false, null, "Request timed out. Check your internet connection.");
        }
        catch (Exception ex)
        {
            return (false, null, $"Error: {ex.Message}");
        }
    }

    public async Task<(bool valid, string message)> ValidateBotToken()
    {
        if (string.IsNullOrEmpty(_botToken))
        {
            return (false, "No token provided");
        }
        
        try
        {
            var cleanToken = _botToken.Trim();
            var url = $"https://api.telegram.org/bot{cleanToken}/getMe";
            var response = await _httpClient.GetAsync(url);
            var content = await response.Content.ReadAsStringAsync();
            
            if (response.IsSuccessStatusCode)
            {
                using var doc = JsonDocument.Parse(content);
                // A success status counts as valid even if result or username is absent; the
                // username only adds detail to the message.
                if (doc.RootElement.TryGetProperty("result", out var result) &&
                    result.TryGetProperty("username", out var username))
                {
                    return (true, $"Valid token for bot: @{username.GetString()}");
                }
                return (true, "Token is valid");
            }
            
            return (false, $"Invalid token. Status: {response.StatusCode}");
        }
        catch (Exception ex)
        {
            return (false, $"Error validating token: {ex.Message}");
        }
    }

    private async Task SendNotification(string title, string message)
    {
        if (string.IsNullOrEmpty(_botToken) || string.IsNullOrEmpty(_chatId))
            return;

        try
        {
            // This method creates its own short-lived client instead of using the shared one, so
            // the 30-second timeout set in the constructor does not apply here.
            using var client = new HttpClient();
            var url = $"https://api.telegram.org/bot{_botToken}/sendMessage";
            
            // Title and message are sent as one text, separated by a blank line.
            var content = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("chat_id", _chatId),
                new KeyValuePair<string, string>("text", $"{title}\n\n{message}"),
                new KeyValuePair<string, string>("parse_mode", "HTML")
            });

            var response = await client.PostAsync(url, content);
            response.EnsureSuccessStatusCode();
        }
        catch (Exception ex)
        {
            // Silently fail - don't interrupt the ripping process
            Console.WriteLine($"Telegram notification failed: {ex.Message}");
        }
    }
}
