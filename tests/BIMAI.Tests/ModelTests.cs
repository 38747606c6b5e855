using System;
using System.Linq;
using System.Net;
using System.Text.Json.Nodes;
using System.Threading;
using BIMAI.CAD.Services;
using SELTERO.Addin.Services;
using Xunit;

namespace BIMAI.Tests {
  public class ModelTests : IDisposable {
    private readonly HttpListener _server;
    private readonly string _url;

    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own server, which Dispose
    /// closes.
    /// </summary>
    public ModelTests() { (_server, _url) = TestSupport.StartDeepSeek("sk-test"); }
    public void Dispose() { _server.Close(); }

    private static JsonArray Ask(string text) =>
      new JsonArray { new JsonObject { ["role"] = "user", ["content"] = text } };

    [Fact]
    public void ToolRoundTripAsTheChatRunsIt() {
      TestSupport.Fresh(_url, model: "deepseek-reasoner");
      var doc = TestSupport.Drawing();
      var client = new DeepSeekClient(Config.Load());
      var messages = Ask("Which entities are on WALLS? get_entities_by_layer {\"layer\": \"WALLS\"}");

      var resp = client.Send(messages, CadToolSchemas.BuildTools(false), false, CancellationToken.None);
      Assert.Equal("tool_use", (string)resp["stop_reason"]);
      Assert.False(string.IsNullOrEmpty((string)resp["reasoning"]));
      Assert.True((long)resp["usage"]["total_tokens"] > 0);
      var call = resp["content"].AsArray().OfType<JsonObject>().Single(b => (string)b["type"] == "tool_use");
      Assert.Equal("get_entities_by_layer", (string)call["name"]);
      messages.Add(new JsonObject { ["role"] = "assistant", ["content"] = resp["content"].DeepClone(), ["reasoning_content"] = (string)resp["reasoning"] });

      string output = JsonUtil.CapToolOutput(CadApiHandler.Dispatch(doc, (string)call["name"], call["input"].AsObject(), false), 20);
      messages.Add(new JsonObject {
        ["role"] = "user",
        ["content"] = new JsonArray { new JsonObject { ["type"] = "tool_result", ["tool_use_id"] = (string)call["id"], ["content"] = output } }
      });

      resp = client.Send(messages, CadToolSchemas.BuildTools(false), false, CancellationToken.None);
      string text = (string)resp["content"][0]["text"];
      Assert.Equal("end_turn", (string)resp["stop_reason"]);
      Assert.Contains("get_entities_by_layer returned", text);
      Assert.Contains("\"total\":3", text);
    }

    [Fact]
    public void WrongKeyGivesAnError() {
      TestSupport.Fresh(_url, apiKey: "sk-wrong");
      var resp = new DeepSeekClient(Config.Load()).Send(Ask("hello"), new JsonArray(), false, CancellationToken.None);
      Assert.Equal("error", (string)resp["type"]);
      Assert.Contains("401", (string)resp["error"]);
      Assert.Contains("API key", (string)resp["error"]);
    }

    [Fact]
    public void NoServerGivesAnError() {
      TestSupport.Fresh();
      var resp = new DeepSeekClient(Config.Load()).Send(Ask("hello"), new JsonArray(), false, CancellationToken.None);
      Assert.Equal("error", (string)resp["type"]);
    }

    [Fact]
    public void ReplyCutForLengthStopsAtMaxTokensOfThePeakHourWindow() {
      TestSupport.Fresh(_url);
      // Gives the UTC clock time the given number of hours from now, as HH:mm.
      string At(int hours) => DateTime.UtcNow.AddHours(hours).ToString("HH:mm");
      var cfg = Config.Load();
      // Windows that hold now, or all but now; either may pass midnight.
      foreach (var (window, maxTokens) in new[] { ($"{At(-1)}-{At(1)}", 4096), ($"{At(1)}-{At(-1)}", 8192) }) {
        cfg.PeakHoursUtc = window;
        cfg.Save();
        var resp = new DeepSeekClient(cfg).Send(Ask(new string('a', 40000)), new JsonArray(), true, CancellationToken.None);
        Assert.Equal("max_tokens", (string)resp["stop_reason"]);
        Assert.Equal(maxTokens * 4, ((string)resp["content"][0]["text"]).Length);
      }
    }

    [Fact]
    public void CancelledTokenThrows() {
      TestSupport.Fresh(_url);
      var client = new DeepSeekClient(Config.Load());
      // The token is already cancelled before Send is called.
      Assert.ThrowsAny<OperationCanceledException>(() => client.Send(Ask("hello"), new JsonArray(), false, new CancellationToken(true)));
    }

    [Fact]
    public void SimpleTextReturnsTheReplyOrNull() {
      TestSupport.Fresh(_url);
      Assert.Equal("Title please", new DeepSeekClient(Config.Load()).SimpleText("Title please", 32));
      TestSupport.Fresh();
      // With no server, SimpleText gives null rather than throwing.
      Assert.Null(new DeepSeekClient(Config.Load()).SimpleText("Title please", 32));
    }
  }
}
