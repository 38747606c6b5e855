using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using BIMAI.CAD.Services;

namespace SELTERO.Addin.Services {
  // DeepSeek's chat-completions API (OpenAI-style). The chat keeps its history as content
  // blocks (text, image, tool_use, tool_result); they are converted here both ways.
  public class DeepSeekClient {
    private static readonly HttpClient Http = new HttpClient();
    private readonly Config _cfg;

    public DeepSeekClient(Config cfg) { _cfg = cfg; }

    public JsonObject Send(JsonArray messages, JsonArray tools, bool writeMode, CancellationToken cancellationToken) {
      var wire = new JsonArray {
        new JsonObject {
          ["role"] = "system",
          ["content"] = CadToolSchemas.SystemPrompt + (writeMode ? CadToolSchemas.WritePromptSuffix : CadToolSchemas.WritePromptReadMode)
        }
      };
      foreach (var m in messages.OfType<JsonObject>()) AddConverted(wire, m);

      var body = new JsonObject {
        ["model"] = _cfg.Model,
        ["messages"] = wire,
        ["max_tokens"] = Config.IsPeakHourNow ? 4096 : 8192,
        ["stream"] = false
      };
      var functions = new JsonArray();
      foreach (var t in (tools ?? new JsonArray()).OfType<JsonObject>())
        functions.Add(new JsonObject {
          ["type"] = "function",
          ["function"] = new JsonObject {
            ["name"] = t["name"]?.DeepClone(),
            ["description"] = t["description"]?.DeepClone(),
            ["parameters"] = t["input_schema"]?.DeepClone()
          }
        });
      if (functions.Count > 0) body["tools"] = functions;

      int status;
      string text;
      try {
        (status, text) = Post(body, cancellationToken);
      } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
        throw;
      } catch (Exception ex) {
        return Error(ex.Message);
      }
      if (status < 200 || status > 299) return Error($"HTTP {status}: {text}");

      JsonObject reply = null;
      try { reply = JsonNode.Parse(text) as JsonObject; } catch { }
      var choice = (reply?["choices"] as JsonArray)?.FirstOrDefault() as JsonObject;
      var msg = choice?["message"] as JsonObject;
      if (msg == null) return Error("Unreadable reply: " + text);

      var content = new JsonArray();
      string replyText = msg["content"]?.ToString();
      if (!string.IsNullOrEmpty(replyText)) content.Add(new JsonObject { ["type"] = "text", ["text"] = replyText });
      foreach (var call in (msg["tool_calls"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()) {
        JsonObject input;
        try { input = JsonNode.Parse(call["function"]?["arguments"]?.ToString() ?? "{}") as JsonObject; } catch { input = null; }
        content.Add(new JsonObject {
          ["type"] = "tool_use",
          ["id"] = call["id"]?.ToString(),
          ["name"] = call["function"]?["name"]?.ToString(),
          ["input"] = input ?? new JsonObject()
        });
      }

      string finish = choice["finish_reason"]?.ToString();
      return new JsonObject {
        ["content"] = content,
        ["stop_reason"] = finish == "length" ? "max_tokens" : finish == "tool_calls" ? "tool_use" : "end_turn",
        ["usage"] = reply["usage"]?.DeepClone(),
        ["reasoning"] = msg["reasoning_content"]?.ToString()
      };
    }

    // One user message, no tools: the reply's text, or null on any failure.
    public string SimpleText(string prompt, int maxTokens) {
      try {
        var body = new JsonObject {
          ["model"] = _cfg.Model,
          ["messages"] = new JsonArray { new JsonObject { ["role"] = "user", ["content"] = prompt } },
          ["max_tokens"] = maxTokens,
          ["stream"] = false
        };
        var (status, text) = Post(body, CancellationToken.None);
        if (status < 200 || status > 299) return null;
        return JsonNode.Parse(text)?["choices"]?[0]?["message"]?["content"]?.ToString();
      } catch {
        return null;
      }
    }

    private (int, string) Post(JsonObject body, CancellationToken ct) {
      using (var req = new HttpRequestMessage(HttpMethod.Post, _cfg.BaseUrl.TrimEnd('/') + "/chat/completions")) {
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _cfg.ApiKey);
        req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        using (var resp = Http.Send(req, ct))
          return ((int)resp.StatusCode, resp.Content.ReadAsStringAsync(ct).GetAwaiter().GetResult());
      }
    }

    private static JsonObject Error(string message) {
      return new JsonObject { ["type"] = "error", ["error"] = message };
    }

    // One history message in content blocks to the OpenAI-style messages it stands for.
    private static void AddConverted(JsonArray wire, JsonObject m) {
      string role = m["role"]?.ToString();
      var content = m["content"];
      if (!(content is JsonArray blocks)) {
        wire.Add(new JsonObject { ["role"] = role, ["content"] = content?.ToString() ?? "" });
        return;
      }

      var parts = new JsonArray();
      var texts = new StringBuilder();
      var calls = new JsonArray();
      foreach (var b in blocks.OfType<JsonObject>()) {
        switch (b["type"]?.ToString()) {
          case "text":
            parts.Add(new JsonObject { ["type"] = "text", ["text"] = b["text"]?.ToString() });
            texts.Append(texts.Length > 0 ? "\n" : "").Append(b["text"]?.ToString());
            break;
          case "image":
            parts.Add(new JsonObject {
              ["type"] = "image_url",
              ["image_url"] = new JsonObject {
                ["url"] = "data:" + b["source"]?["media_type"] + ";base64," + b["source"]?["data"]
              }
            });
            break;
          case "tool_use":
            calls.Add(new JsonObject {
              ["id"] = b["id"]?.ToString(),
              ["type"] = "function",
              ["function"] = new JsonObject {
                ["name"] = b["name"]?.ToString(),
                ["arguments"] = (b["input"] ?? new JsonObject()).ToJsonString()
              }
            });
            break;
          case "tool_result":
            wire.Add(new JsonObject {
              ["role"] = "tool",
              ["tool_call_id"] = b["tool_use_id"]?.ToString(),
              ["content"] = b["content"]?.ToString() ?? ""
            });
            break;
        }
      }

      if (role == "assistant") {
        var msg = new JsonObject { ["role"] = "assistant", ["content"] = texts.ToString() };
        if (calls.Count > 0) msg["tool_calls"] = calls;
        if (m["reasoning_content"] != null) msg["reasoning_content"] = m["reasoning_content"].DeepClone();
        wire.Add(msg);
      } else if (parts.Count > 0) {
        wire.Add(new JsonObject { ["role"] = role, ["content"] = parts });
      }
    }
  }
}
