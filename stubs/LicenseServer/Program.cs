// Stand-in for the vendor's licence server, written for this project. It listens on the
// loopback prefix it is given and refuses every request (403), with an error body that gives
// its reason. It never grants a licence.
// Usage: dotnet run --project stubs/LicenseServer -- http://127.0.0.1:5006/
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace LicenseServer {
  public static class Program {
    public static void Main(string[] args) {
      if (args.Length < 1) { Console.Error.WriteLine("usage: LicenseServer <http://127.0.0.1:port/>"); Environment.Exit(2); }
      Start(args[0]);
      Console.WriteLine("Licence server stand-in listening on " + args[0]);
      System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
    }

    public static HttpListener Start(string prefix) {
      var listener = new HttpListener();
      listener.Prefixes.Add(prefix);
      listener.Start();
      Task.Run(async () => {
        while (listener.IsListening) {
          HttpListenerContext ctx;
          try { ctx = await listener.GetContextAsync(); } catch { break; }
          _ = Task.Run(() => Refuse(ctx));
        }
      });
      return listener;
    }

    private static void Refuse(HttpListenerContext ctx) {
      string machine = "unknown machine";
      try {
        var body = JsonNode.Parse(new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd());
        machine = "machine " + (body?["machineId"]?.ToString() ?? "?");
      } catch { }
      string reason = $"{ctx.Request.Url.AbsolutePath.TrimStart('/')} refused for {machine}: this licence server stand-in grants no licence.";
      var bytes = Encoding.UTF8.GetBytes(new JsonObject { ["ok"] = false, ["error"] = reason }.ToJsonString());
      ctx.Response.StatusCode = 403;
      ctx.Response.ContentType = "application/json";
      ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
      ctx.Response.Close();
    }
  }
}
