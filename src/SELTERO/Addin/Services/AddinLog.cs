using System;
using System.IO;

namespace SELTERO.Addin.Services {
  // Support log: <ApplicationData>/BIMAI/addin.log. Logging never throws.
  public static class AddinLog {
    private static readonly object Gate = new object();

    public static void Info(string message) { Write("INFO", message); }
    public static void Error(string message) { Write("ERROR", message); }

    private static void Write(string level, string message) {
      try {
        lock (Gate)
          File.AppendAllText(Path.Combine(Config.DataDir, "addin.log"),
            $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {message}{Environment.NewLine}");
      } catch { }
    }
  }
}
