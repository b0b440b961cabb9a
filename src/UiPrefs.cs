using System.Text.Json;
using RenteMex.Vault;

namespace RenteMex.Linux;

/// <summary>Window and view choices kept across runs in ui-prefs.json under the vault root.</summary>
public sealed class UiPrefs
{
    public int WindowWidth { get; set; }
    public int WindowHeight { get; set; }
    public string Folder { get; set; } = "";
    public string Arrange { get; set; } = "date";
    public string Space { get; set; } = "mail";
    public string AccountId { get; set; } = "";
    public string CalendarView { get; set; } = "month";
    public bool ReverseSort { get; set; }
    public bool TightSpacing { get; set; }
    public bool FocusedInbox { get; set; }

    static string FilePath => Path.Combine(VaultStore.RootPath, "ui-prefs.json");

    public static UiPrefs Load()
    {
        try { return JsonSerializer.Deserialize<UiPrefs>(File.ReadAllText(FilePath)) ?? new UiPrefs(); }
        catch { return new UiPrefs(); }   // missing or unreadable file: defaults
    }

    public void Save()
    {
        Directory.CreateDirectory(VaultStore.RootPath);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
    }
}
