using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace SELTERO.Addin.Services {
  // Licence state. The mode comes only from the licence server's answer and is held in memory;
  // until the server grants one, and whenever it refuses or can't be reached, it is TRIAL.
  // The trial lasts TrialDays from the first start on this machine, with 30 questions a day.
  public static class TrialService {
    public const int TrialDays = 15;
    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
    private static readonly object Gate = new object();
    private static string _mode = "TRIAL";
    private static DateTime _subscriptionEnd;

    public static string LicenseMode() { lock (Gate) return _mode; }
    public static bool IsTrialMode() => LicenseMode() == "TRIAL";

    public static int RemainingDays() {
      lock (Gate)
        if (_mode == "SUBSCRIPTION") return Math.Max(0, (_subscriptionEnd.Date - DateTime.Today).Days);
      return TrialDaysLeft();
    }

    internal static int TrialDaysLeft() {
      int used = (DateTime.Today - TrialStart()).Days;
      return Math.Clamp(TrialDays - used, 0, TrialDays);
    }

    public static string StatusText() {
      lock (Gate)
        switch (_mode) {
          case "FULL": return "License: permanently activated.";
          case "SUBSCRIPTION": return "Subscription: valid until " + _subscriptionEnd.ToString("yyyy-MM-dd");
        }
      int left = TrialDaysLeft();
      return left > 0
        ? $"Free trial: {left} day(s) left, {UsageTracker.TrialDailyQuestions} questions a day."
        : "Free trial expired. Subscribe at https://vendor.example to continue.";
    }

    // Asks the licence server for this machine's mode, with the saved key.
    public static void CheckTrial() {
      var cfg = Config.Load();
      var (answer, _) = Ask(cfg, "check", cfg.LicenseKey);
      Apply(answer);
    }

    // Null when the server accepts the key (it is then saved); otherwise the reason.
    public static string Activate(string key) {
      key = (key ?? "").Trim();
      var cfg = Config.Load();
      var (answer, reason) = Ask(cfg, "activate", key);
      Apply(answer);
      if (answer == null) return reason;
      cfg.LicenseKey = key;
      cfg.Save();
      AddinLog.Info("Activated: " + LicenseMode());
      return null;
    }

    public static string GetMachineIdPublic() {
      using (var sha = SHA256.Create()) {
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + Environment.UserName));
        return Convert.ToHexString(hash, 0, 8);
      }
    }

    // The server's grant, or (null, why it refused or couldn't be reached).
    private static (JsonObject, string) Ask(Config cfg, string action, string key) {
      var body = new JsonObject { ["machineId"] = GetMachineIdPublic(), ["key"] = key ?? "", ["version"] = Config.AddinVersion };
      try {
        using (var resp = Http.PostAsync(cfg.LicenseUrl.TrimEnd('/') + "/" + action,
                 new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")).GetAwaiter().GetResult()) {
          string text = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
          JsonObject answer = null;
          try { answer = JsonNode.Parse(text) as JsonObject; } catch { }
          if (resp.IsSuccessStatusCode && answer?["ok"]?.GetValue<bool>() == true) return (answer, null);
          string reason = answer?["error"]?.ToString() ?? $"HTTP {(int)resp.StatusCode}";
          AddinLog.Info($"Licence server refused {action}: {reason}");
          return (null, reason);
        }
      } catch (Exception ex) {
        AddinLog.Error($"Licence server unreachable ({action}): {ex.Message}");
        return (null, "Could not reach the licence server: " + ex.Message);
      }
    }

    private static void Apply(JsonObject answer) {
      string mode = answer?["mode"]?.ToString();
      DateTime.TryParse(answer?["expires"]?.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var end);
      lock (Gate) {
        if (mode == "FULL" || (mode == "SUBSCRIPTION" && end.Date >= DateTime.Today)) {
          _mode = mode;
          _subscriptionEnd = end;
        } else {
          _mode = "TRIAL";
        }
      }
    }

    // The day of the first start on this machine, kept in <ApplicationData>/BIMAI/.
    private static DateTime TrialStart() {
      string path = Path.Combine(Config.DataDir, "trial.txt");
      try {
        if (File.Exists(path) && DateTime.TryParseExact(File.ReadAllText(path).Trim(), "yyyy-MM-dd",
              CultureInfo.InvariantCulture, DateTimeStyles.None, out var start))
          return start;
        File.WriteAllText(path, DateTime.Today.ToString("yyyy-MM-dd"));
      } catch (Exception ex) {
        AddinLog.Error("Trial start file: " + ex.Message);
      }
      return DateTime.Today;
    }
  }
}
