using System.Text.Json;

namespace Planner.Client.Services;

/// <summary>The server and email of the last successful sign-in, kept in a small JSON file.</summary>
public sealed class ClientSettings
{
    public static string FilePath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
        "Planner", "settings.json");

    public string? Server { get; set; }

    public string? Email { get; set; }

    /// <summary>Empty settings when the file is missing or unreadable.</summary>
    public static ClientSettings Load()
    {
        try
        {
            return JsonSerializer.Deserialize<ClientSettings>(File.ReadAllText(FilePath)) ?? new ClientSettings();
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            return new ClientSettings();
        }
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
    }
}
