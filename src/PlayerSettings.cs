using System;
using System.IO;
using System.Text.Json;

namespace Galvonix.RtpPlay;

/// <summary>
/// Last-used settings, kept per Windows account: the port, the
/// dynamic-payload format and the output device.
/// </summary>
internal sealed class PlayerSettings
{
    public static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Galvonix RTP Play");
    private static readonly string Pathname = Path.Combine(Folder, "settings.json");
    public int Port { get; set; } = 5004;
    public int DynamicPayload { get; set; } = 96;
    public int DynamicRate { get; set; } = 48000;
    public int DynamicChannels { get; set; } = 2;
    /// <summary>WASAPI endpoint ID; null or absent follows the default device.</summary>
    public string? DeviceId { get; set; }

    /// <summary>Loads saved settings, falling back to defaults for anything
    /// missing or out of range.</summary>
    public static PlayerSettings Load()
    {
        if (!File.Exists(Pathname)) return new();
        // A file holding JSON null yields all defaults. The checks below repair any single field
        // that is out of range.
        PlayerSettings settings = JsonSerializer.Deserialize<PlayerSettings>(File.ReadAllText(Pathname)) ?? new();
        if (settings.Port is < 1 or > 65535) settings.Port = 5004;
        // Dynamic payload types are 96..127 in RTP.
        if (settings.DynamicPayload is < 96 or > 127) settings.DynamicPayload = 96;
        if (settings.DynamicRate is not (44_100 or 48_000)) settings.DynamicRate = 48_000;
        if (settings.DynamicChannels is not (1 or 2)) settings.DynamicChannels = 2;
        return settings;
    }

    /// <summary>Writes the settings, replacing the file atomically.</summary>
    public void Save()
    {
        // This does nothing if the folder already exists.
        Directory.CreateDirectory(Folder);
        string temporary = Pathname + ".tmp";
        // The write goes to a side file first, so a failure partway through leaves the previous
        // settings intact.
        File.WriteAllText(temporary, JsonSerializer.Serialize(this));
        File.Move(temporary, Pathname, overwrite: true);
    }
}
