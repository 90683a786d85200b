using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace HelloShieldApp;

/// <summary>
/// Everything that must survive a restart: the sign-in token (DPAPI-wrapped, so it cannot be
/// read by another Windows account), the portal language, the time alerts were last fetched up to,
/// and the ids already shown so nothing is toasted twice.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class State
{
    public string Lang { get; set; } = "en";
    public long Since { get; set; }
    public List<string> SeenIds { get; set; } = new();
    public bool AskedAutostart { get; set; }

    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    private static string FilePath => Path.Combine(Program.DataDir, "state.json");
    private static string TokenPath => Path.Combine(Program.DataDir, "token.bin");

    public static State Load()
    {
        // A missing or unreadable file gives default state, so Since is 0 and the first fetch
        // covers only the last hour.
        try { return JsonSerializer.Deserialize<State>(File.ReadAllText(FilePath)) ?? new State(); }
        catch { return new State(); }
    }

    public void Save()
    {
        // Only the last 300 ids are kept; with 305 stored, the oldest 5 are dropped.
        if (SeenIds.Count > 300) SeenIds = SeenIds.Skip(SeenIds.Count - 300).ToList();
        try { File.WriteAllText(FilePath, JsonSerializer.Serialize(this)); } catch { }
    }

    /// <summary>The portal bearer token, or null when signed out.</summary>
    public static string? Token
    {
        get
        {
            try
            {
                var data = File.ReadAllBytes(TokenPath);
                // Decryption only works for the Windows account that wrote the file. Any failure,
                // such as a missing file or another user, reads as signed out.
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser));
            }
            catch { return null; }
        }
        set
        {
            try
            {
                if (value == null) File.Delete(TokenPath);
                else File.WriteAllBytes(TokenPath,
                    ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));
            }
            catch { }
        }
    }

    /// <summary>Start with Windows: a per-user Run entry, so no admin and no scheduled task.</summary>
    public static bool Autostart
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue("helloShield") != null;
        }
        set
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            // The path is quoted so a space in it does not split the command, and --tray starts
            // the app hidden.
            if (value) key?.SetValue("helloShield", "\"" + Application.ExecutablePath + "\" --tray");
            else key?.DeleteValue("helloShield", throwOnMissingValue: false);
        }
    }

    public string L(string en, string ms, string zh)
    {
        // Any language other than "ms" or "zh" falls back to English.
        return Lang == "ms" ? ms : Lang == "zh" ? zh : en;
    }
}
