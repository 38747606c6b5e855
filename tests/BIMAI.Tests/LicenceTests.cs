using System;
using System.IO;
using SELTERO.Addin.Services;
using Xunit;

namespace BIMAI.Tests {
  public class LicenceTests {
    /// <summary>
    /// Stores a start date daysAgo days before today, in yyyy-MM-dd form, so a test can age the
    /// trial without waiting.
    /// </summary>
    private static void TrialStarted(int daysAgo) =>
      File.WriteAllText(Path.Combine(TestSupport.DataDir, "trial.txt"), DateTime.Today.AddDays(-daysAgo).ToString("yyyy-MM-dd"));

    [Fact]
    public void ActivationRefusedByTheServerStaysInTrial() {
      var (server, url) = TestSupport.StartLicenseServer();
      try {
        TestSupport.Fresh(licenseUrl: url);
        string err = TrialService.Activate("SELTERO-12345678");
        Assert.Contains("refused", err);
        Assert.Equal("TRIAL", TrialService.LicenseMode());
        Assert.True(TrialService.IsTrialMode());
        // A refused activation must not store the key it tried.
        Assert.Equal("", Config.Load().LicenseKey);
      } finally { server.Close(); }
    }

    [Fact]
    public void CheckTrialStaysInTrialWhenRefusedOrUnreachable() {
      var (server, url) = TestSupport.StartLicenseServer();
      try {
        TestSupport.Fresh(licenseUrl: url);
        TrialService.CheckTrial();
        Assert.Equal("TRIAL", TrialService.LicenseMode());
      } finally { server.Close(); }
      // Without a licence URL no server answers, so this covers the unreachable case.
      TestSupport.Fresh();
      TrialService.CheckTrial();
      Assert.Equal("TRIAL", TrialService.LicenseMode());
      Assert.StartsWith("Could not reach the licence server", TrialService.Activate("SELTERO-12345678"));
    }

    [Fact]
    public void TrialCountsFifteenDaysFromTheFirstStart() {
      TestSupport.Fresh();
      Assert.Equal(15, TrialService.RemainingDays());
      TrialStarted(10);
      // 15 days minus the 10 already used leaves 5.
      Assert.Equal(5, TrialService.RemainingDays());
      Assert.Contains("5 day(s) left", TrialService.StatusText());
      Assert.False(UsageTracker.IsTrialLimitReached);
      TrialStarted(15);
      // After 15 days, 15 - 15 = 0, and that alone is enough to reach the trial limit.
      Assert.Equal(0, TrialService.RemainingDays());
      Assert.Contains("expired", TrialService.StatusText());
      Assert.True(UsageTracker.IsTrialLimitReached);
    }

    [Fact]
    public void ThirtyQuestionsADayThenANewDayStartsAgain() {
      TestSupport.Fresh();
      for (int i = 0; i < 29; i++) UsageTracker.RecordQuestion();
      UsageTracker.AddTokens(1234);
      Assert.False(UsageTracker.IsTrialLimitReached);
      UsageTracker.RecordQuestion();
      // The 30th question reaches the limit; the tokens added earlier do not count toward it.
      Assert.True(UsageTracker.IsTrialLimitReached);
      Assert.Equal($"Today: 30/30 questions · {1234:N0} tokens", UsageTracker.StatusText());

      string usage = Path.Combine(TestSupport.DataDir, "usage.json");
      // Moving today's date in usage.json back one day makes the stored counts belong to an
      // earlier day, so today's count starts again from zero.
      File.WriteAllText(usage, File.ReadAllText(usage).Replace(DateTime.Today.ToString("yyyy-MM-dd"), DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd")));
      Assert.False(UsageTracker.IsTrialLimitReached);
      Assert.StartsWith("Today: 0/30 questions", UsageTracker.StatusText());
    }
  }
}
