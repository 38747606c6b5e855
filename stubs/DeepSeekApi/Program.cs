// Stand-in for DeepSeek's chat-completions server (POST /chat/completions), written for this
// project; not DeepSeek's code. It listens on the loopback prefix it is given and accepts only
// the API key it is given. Every answer is computed from the request:
// - the last message is a tool's: the reply reports each tool's result;
// - the last user text names one of the request's tools: the reply calls that tool, with the
//   JSON object that follows the name as its arguments;
// - otherwise the reply is the user's text.
// A reply longer than max_tokens allows (4 characters a token) is cut, with finish_reason
// "length"; usage is counted from the sizes of request and reply; the model
// "deepseek-reasoner" adds a reasoning_content.
// Usage: dotnet run --project stubs/DeepSeekApi -- http://127.0.0.1:5005/ sk-local
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace DeepSeekApi {
  public static class Program {
    public static void Main(string[] args) {
      if (args.Length < 2) { Console.Error.WriteLine("usage: DeepSeekApi <http://127.0.0.1:port/> <api key>"); Environment.Exit(2); }
      Start(args[0], args[1]);
      Console.WriteLine("DeepSeek API stand-in listening on " + args[0]);
      System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
    }

    public static HttpListener Start(string prefix, string apiKey) {
      var listener = new HttpListener();
      listener.Prefixes.Add(prefix);
      listener.Start();
      Task.Run(async () => {
        while (listener.IsListening) {
          HttpListenerContext ctx;
          try { ctx = await listener.GetContextAsync(); } catch { break; }
          _ = Task.Run(() => Handle(ctx, apiKey));
        }
      });
      return listener;
    }

    private static void Handle(HttpListenerContext ctx, string apiKey) {
      int status = 200;
      JsonObject answer;
      try {
        string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
        if (ctx.Request.Headers["Authorization"] != "Bearer " + apiKey) {
          status = 401;
          answer = Error("Authentication failed: the API key is not valid.", "authentication_error");
        } else if (ctx.Request.HttpMethod != "POST" || !ctx.Request.Url.AbsolutePath.EndsWith("/chat/completions")) {
          status = 404;
          answer = Error("No such endpoint: " + ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath, "invalid_request_error");
        } else {
          answer = Complete(JsonNode.Parse(body).AsObject(), body.Length);
        }
      } catch (Exception ex) {
        status = 400;
        answer = Error("Bad request: " + ex.Message, "invalid_request_error");
      }
      var bytes = Encoding.UTF8.GetBytes(answer.ToJsonString());
      ctx.Response.StatusCode = status;
      ctx.Response.ContentType = "application/json";
      ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
      ctx.Response.Close();
    }

    private static JsonObject Complete(JsonObject request, int requestChars) {
      var messages = request["messages"].AsArray().OfType<JsonObject>().ToList();
      var tools = (request["tools"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
        .Select(t => t["function"]?["name"]?.ToString()).Where(n => n != null).ToList();
      var last = messages.Last();
      var message = new JsonObject { ["role"] = "assistant" };
      string reply = "", finish = "stop", why;

      if (last["role"]?.ToString() == "tool") {
        var results = messages.AsEnumerable().Reverse().TakeWhile(m => m["role"]?.ToString() == "tool").Reverse()
          .Select(m => $"{ToolName(messages, m["tool_call_id"]?.ToString())} returned {m["content"]}");
        reply = "Tool results: " + string.Join("; ", results);
        why = "The last message holds tool results, so I report them.";
      } else {
        string text = Text(last["content"]);
        string tool = tools.Where(n => text.Contains(n)).OrderBy(n => text.IndexOf(n)).FirstOrDefault();
        if (tool != null) {
          message["tool_calls"] = new JsonArray {
            new JsonObject {
              ["id"] = "call_" + Guid.NewGuid().ToString("N").Substring(0, 12),
              ["type"] = "function",
              ["function"] = new JsonObject { ["name"] = tool, ["arguments"] = ArgumentsAfter(text, tool) }
            }
          };
          finish = "tool_calls";
          why = "The question names the tool " + tool + ", so I call it.";
        } else {
          reply = text;
          why = "No tool is named, so I answer with the question's text.";
        }
      }

      int maxTokens = request["max_tokens"]?.GetValue<int>() ?? 4096;
      if (reply.Length > maxTokens * 4) { reply = reply.Substring(0, maxTokens * 4); finish = "length"; }
      message["content"] = reply;
      if (request["model"]?.ToString() == "deepseek-reasoner") message["reasoning_content"] = why;

      int completion = (reply.Length + 3) / 4, prompt = (requestChars + 3) / 4;
      return new JsonObject {
        ["id"] = Guid.NewGuid().ToString(),
        ["object"] = "chat.completion",
        ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        ["model"] = request["model"]?.ToString(),
        ["choices"] = new JsonArray { new JsonObject { ["index"] = 0, ["message"] = message, ["finish_reason"] = finish } },
        ["usage"] = new JsonObject { ["prompt_tokens"] = prompt, ["completion_tokens"] = completion, ["total_tokens"] = prompt + completion }
      };
    }

    // The JSON object that follows the tool's name in the text, else {}.
    private static string ArgumentsAfter(string text, string tool) {
      string rest = text.Substring(text.IndexOf(tool) + tool.Length).TrimStart();
      if (!rest.StartsWith("{")) return "{}";
      try {
        var reader = new Utf8JsonReader(Encoding.UTF8.GetBytes(rest));
        return JsonDocument.ParseValue(ref reader).RootElement.GetRawText();
      } catch (JsonException) {
        return "{}";
      }
    }

    private static string ToolName(System.Collections.Generic.List<JsonObject> messages, string callId) {
      foreach (var m in messages)
        foreach (var call in (m["tool_calls"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
          if (call["id"]?.ToString() == callId) return call["function"]?["name"]?.ToString();
      return "tool";
    }

    private static string Text(JsonNode content) {
      if (content is JsonArray parts)
        return string.Join("\n", parts.OfType<JsonObject>().Where(p => p["type"]?.ToString() == "text").Select(p => p["text"]?.ToString()));
      return content?.ToString() ?? "";
    }

    private static JsonObject Error(string message, string type) {
      return new JsonObject { ["error"] = new JsonObject { ["message"] = message, ["type"] = type } };
    }
  }
}
