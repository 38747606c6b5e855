using System;
using System.IO;
using System.Text.Json.Nodes;

namespace SELTERO.Addin.Services {
  // Today's questions and tokens, kept in <ApplicationData>/BIMAI/usage.json; a new day starts again at 0.
  public static class UsageTracker {
    public const int TrialDailyQuestions = 30;
    private static readonly object Gate = new object();

    private static string FilePath => Path.Combine(Config.DataDir, "usage.json");
    private static string Today => DateTime.Today.ToString("yyyy-MM-dd");

    public static bool IsTrialLimitReached {
      get {
        var (questions, _) = Read();
        return questions >= TrialDailyQuestions || TrialService.TrialDaysLeft() <= 0;
      }
    }

    public static void RecordQuestion() { Update(1, 0); }
    public static void AddTokens(long n) { Update(0, n); }

    public static string StatusText() {
      var (questions, tokens) = Read();
      string asked = TrialService.IsTrialMode() ? $"{questions}/{TrialDailyQuestions}" : questions.ToString();
      return $"Today: {asked} questions · {tokens:N0} tokens";
    }

    public static void Report() {
      var (questions, tokens) = Update(0, 0);
      AddinLog.Info($"Usage {Today}: {questions} questions, {tokens} tokens");
    }

    private static (int, long) Read() {
      lock (Gate) {
        try {
          var o = JsonNode.Parse(File.ReadAllText(FilePath)) as JsonObject;
          if (o?["date"]?.ToString() == Today)
            return ((int)o["questions"], (long)o["tokens"]);
        } catch { }
        return (0, 0);
      }
    }

    private static (int, long) Update(int questions, long tokens) {
      lock (Gate) {
        var (q, t) = Read();
        q += questions;
        t += tokens;
        try {
          File.WriteAllText(FilePath, new JsonObject { ["date"] = Today, ["questions"] = q, ["tokens"] = t }.ToJsonString());
        } catch (Exception ex) {
          AddinLog.Error("usage.json: " + ex.Message);
        }
        return (q, t);
      }
    }
  }
}
