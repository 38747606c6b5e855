using System;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace SELTERO.Addin.Services {
  // Settings from <ApplicationData>/BIMAI/config.json; defaults where the file or a field is missing.
  public class Config {
    public static string AutoCadVersion;
    public static string AddinVersion => typeof(Config).Assembly.GetName().Version.ToString(3);
    public const string PeakStatusText = "Peak hours: replies are capped at 4K tokens.";

    public string ApiKey { get; set; } = "";
    public string Model { get; set; } = "deepseek-chat";
    public string BaseUrl { get; set; } = "https://api.deepseek.com";
    public string LicenseKey { get; set; } = "";
    public string LicenseUrl { get; set; } = "https://vendor.example/license";
    public string PeakHoursUtc { get; set; } = "00:30-16:30";

    public bool HasAuth => !string.IsNullOrEmpty(ApiKey);

    internal static string DataDir {
      get {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData,
          Environment.SpecialFolderOption.Create), "BIMAI");
        Directory.CreateDirectory(dir);
        return dir;
      }
    }

    private static string FilePath => Path.Combine(DataDir, "config.json");

    public static Config Load() {
      try {
        if (File.Exists(FilePath))
          return JsonSerializer.Deserialize<Config>(File.ReadAllText(FilePath)) ?? new Config();
      } catch (Exception ex) {
        AddinLog.Error("config.json unreadable: " + ex.Message);
      }
      return new Config();
    }

    public void Save() {
      File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    // True while the UTC time is inside PeakHoursUtc ("HH:mm-HH:mm"; a window may pass midnight).
    public static bool IsPeakHourNow {
      get {
        var parts = (Load().PeakHoursUtc ?? "").Split('-');
        if (parts.Length != 2 ||
            !TimeSpan.TryParseExact(parts[0].Trim(), @"hh\:mm", CultureInfo.InvariantCulture, out var from) ||
            !TimeSpan.TryParseExact(parts[1].Trim(), @"hh\:mm", CultureInfo.InvariantCulture, out var to))
          return false;
        var now = DateTime.UtcNow.TimeOfDay;
        return from <= to ? now >= from && now < to : now >= from || now < to;
      }
    }
  }
}
