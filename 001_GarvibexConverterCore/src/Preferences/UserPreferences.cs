/*
 * Loads and saves a small preferences record as indented web-style JSON, normalizing the theme on
 * both paths. Save writes a temporary file and then moves it over the target.
 */
using System.Text.Json;

namespace Garvibex.Converter.Core.Preferences;

public sealed record UserPreferences
{
    public bool NotificationsEnabled { get; init; } = true;
    public string Theme { get; init; } = "Light";
}

public sealed class UserPreferencesStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private string path;

    public UserPreferencesStore(string path) => this.path = path;

    /// <summary>
    /// Only the exact text "Dark" survives; "dark" or "Blue" becomes "Light".
    /// </summary>
    private static UserPreferences Normalize(UserPreferences value) => value with { Theme = value.Theme == "Dark" ? "Dark" : "Light" };

    public UserPreferences Load()
    {
        // A missing or unreadable file, invalid JSON or a literal null all yield the defaults
        // instead of an error.
        try { return Normalize(JsonSerializer.Deserialize<UserPreferences>(File.ReadAllText(path), Json) ?? new UserPreferences()); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return new UserPreferences(); }
    }

    public void Save(UserPreferences value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // A unique temporary name next to the target lets the move replace the file in a single
        // step; finally removes the temporary file if the move did not happen.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(Normalize(value), Json));
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
