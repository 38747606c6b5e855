using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace SELTERO.Addin.Services {
  // A file picked in the chat as a content block for the next message.
  public static class Attachments {
    private const long MaxTextBytes = 512 * 1024;
    private const long MaxImageBytes = 5 * 1024 * 1024;

    // (block, the file's name), or (null, the name and why it can't be attached).
    public static (JsonObject, string) FileToBlock(string path) {
      string name = Path.GetFileName(path);
      try {
        string media = MediaType(Path.GetExtension(path).ToLowerInvariant());
        long size = new FileInfo(path).Length;
        if (media != null) {
          if (size > MaxImageBytes) return (null, $"{name}: too large (images up to {MaxImageBytes / (1024 * 1024)} MB)");
          return (new JsonObject {
            ["type"] = "image",
            ["source"] = new JsonObject {
              ["type"] = "base64", ["media_type"] = media, ["data"] = Convert.ToBase64String(File.ReadAllBytes(path))
            }
          }, name);
        }
        if (size > MaxTextBytes) return (null, $"{name}: too large (text files up to {MaxTextBytes / 1024} KB)");
        var bytes = File.ReadAllBytes(path);
        if (bytes.Take(8192).Contains((byte)0)) return (null, $"{name}: not a text file");
        string text = new StreamReader(new MemoryStream(bytes)).ReadToEnd();
        return (new JsonObject { ["type"] = "text", ["text"] = $"[File: {name}]\n{text}" }, name);
      } catch (Exception ex) {
        return (null, $"{name}: unreadable ({ex.Message})");
      }
    }

    private static string MediaType(string ext) {
      switch (ext) {
        case ".jpg": case ".jpeg": return "image/jpeg";
        case ".png": return "image/png";
        case ".gif": return "image/gif";
        case ".webp": return "image/webp";
        default: return null;
      }
    }
  }
}
