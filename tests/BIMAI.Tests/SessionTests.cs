/*
 * Covers the pieces that keep and reshape chats. ChatSessions saves and loads a list in order.
 * ChatHistory imports the older single-chat history.json. ContextAdvisor counts questions, judges
 * relevance, compacts a chat and handles "(n)" title suffixes, with and without a server.
 * Attachments turns files into text or image blocks, or refuses them. Most tests start from
 * TestSupport.Fresh and share the five-message Conversation below.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using SELTERO.Addin.Services;
using Xunit;

namespace BIMAI.Tests {
  public class SessionTests {
    private static JsonObject User(string text) => new JsonObject { ["role"] = "user", ["content"] = text };

    /// <summary>
    /// Holds five messages, of which only the first and last are questions the user typed. The
    /// middle user message carries only a tool_result, and the last one pairs an attached file's
    /// text with "And doors?".
    /// </summary>
    private static JsonArray Conversation() => new JsonArray {
      User("How many layers?"),
      new JsonObject { ["role"] = "assistant", ["content"] = new JsonArray { new JsonObject { ["type"] = "tool_use", ["id"] = "c1", ["name"] = "get_layers", ["input"] = new JsonObject() } } },
      new JsonObject { ["role"] = "user", ["content"] = new JsonArray { new JsonObject { ["type"] = "tool_result", ["tool_use_id"] = "c1", ["content"] = "{}" } } },
      new JsonObject { ["role"] = "assistant", ["content"] = "Three." },
      new JsonObject { ["role"] = "user", ["content"] = new JsonArray {
        new JsonObject { ["type"] = "text", ["text"] = "[File: a.txt]\nx" }, new JsonObject { ["type"] = "text", ["text"] = "And doors?" } } },
    };

    [Fact]
    public void SessionsSaveAndLoadInTheirOrder() {
      TestSupport.Fresh();
      Assert.Empty(ChatSessions.Load());
      ChatSessions.Save(new List<ChatSession> {
        new ChatSession { Id = "2", Title = "Newest", Saved = "2026-12-13 10:00:00", Model = "deepseek-chat", Messages = Conversation() },
        new ChatSession { Id = "1", Title = "Older (2)", Messages = new JsonArray { User("hi") } },
      });
      var loaded = ChatSessions.Load();
      // Load returns sessions in the order they were saved, not sorted by Id or date.
      Assert.Equal(new[] { "2", "1" }, loaded.Select(s => s.Id));
      Assert.Equal("Newest", loaded[0].Title);
      // The messages survive a round trip unchanged, including tool blocks and multi-part content.
      Assert.Equal(Conversation().ToJsonString(), loaded[0].Messages.ToJsonString());

      File.WriteAllText(Path.Combine(TestSupport.DataDir, "sessions.json"), "{ not json");
      // A sessions.json that cannot be parsed gives an empty list instead of an exception.
      Assert.Empty(ChatSessions.Load());
    }

    [Fact]
    public void OldHistoryFileImports() {
      TestSupport.Fresh();
      // With no history.json the first item of the tuple is null.
      Assert.Null(ChatHistory.Load().Item1);
      File.WriteAllText(Path.Combine(TestSupport.DataDir, "history.json"),
        new JsonObject { ["saved"] = "2026-01-02 03:04:05", ["model"] = "deepseek-chat", ["messages"] = Conversation() }.ToJsonString());
      // The old format is one object holding saved, model and messages.
      var (messages, savedAt, model) = ChatHistory.Load();
      Assert.Equal(5, messages.Count);
      Assert.Equal("2026-01-02 03:04:05", savedAt);
      Assert.Equal("deepseek-chat", model);
    }

    [Fact]
    public void QuestionsCountTheUsersOwnMessagesOnly() {
      // The two questions are "How many layers?" and the last message; the tool_result message
      // counts as none.
      Assert.Equal(2, ContextAdvisor.CountQuestions(Conversation()));
      Assert.Equal(0, ContextAdvisor.CountQuestions(new JsonArray()));
    }

    [Fact]
    public void AdvisorWithoutAServerKeepsTheChatAndSummarisesFromQuestions() {
      TestSupport.Fresh();
      var client = new DeepSeekClient(Config.Load());
      var (verdict, _) = ContextAdvisor.JudgeRelevance(client, Conversation(), "What is the weather?");
      // With no server to ask, the chat must not be judged unrelated, so it is kept.
      Assert.NotEqual(ContextAdvisor.Verdict.Unrelated, verdict);
      string compact = ContextAdvisor.BuildCompact(client, Conversation(), "AutoCAD");
      // The compact text is built from the questions themselves when no model answers.
      Assert.Contains("How many layers?", compact);
      Assert.Contains("And doors?", compact);
    }

    [Fact]
    public void AdvisorTakesUnrelatedOnlyFromAnAnswerThatBeginsWithIt() {
      var (server, url) = TestSupport.StartDeepSeek("sk-test");
      try {
        TestSupport.Fresh(url);
        // The stand-in answers with the prompt's text, which begins with the earlier questions.
        var (verdict, _) = ContextAdvisor.JudgeRelevance(new DeepSeekClient(Config.Load()), new JsonArray { User("UNRELATED: doors") }, "x");
        // The word UNRELATED appears in the echoed reply, yet the verdict stays Unknown, because
        // it is not the start of the answer.
        Assert.Equal(ContextAdvisor.Verdict.Unknown, verdict);
      } finally { server.Close(); }
    }

    [Fact]
    public void TitleNumberSuffix() {
      // Only a number in parentheses counts as a suffix; no suffix and null input both give null.
      Assert.Equal(2, ContextAdvisor.NumSuffix("Wall layers (2)"));
      Assert.Null(ContextAdvisor.NumSuffix("Wall layers"));
      Assert.Null(ContextAdvisor.NumSuffix(null));
      Assert.Equal("Wall layers", ContextAdvisor.StripNumSuffix("Wall layers (12)"));
      // A non-numeric parenthesis is left in place.
      Assert.Equal("Room (A)", ContextAdvisor.StripNumSuffix("Room (A)"));
    }

    [Fact]
    public void FilesBecomeTextOrImageBlocksAndBinariesAreRefused() {
      string dir = Directory.CreateTempSubdirectory().FullName;
      string txt = Path.Combine(dir, "rooms.csv"), png = Path.Combine(dir, "plan.PNG"), bin = Path.Combine(dir, "data.dwg");
      File.WriteAllText(txt, "room,area\n101,20");
      File.WriteAllBytes(png, new byte[] { 0x89, 0x50, 0x4E, 0x47 });
      File.WriteAllBytes(bin, new byte[] { 0x41, 0x43, 0x00, 0x01 });

      // A text file becomes a text block that carries both its name and its contents; the label is
      // the bare file name.
      var (block, label) = Attachments.FileToBlock(txt);
      Assert.Equal("rooms.csv", label);
      Assert.Equal("text", (string)block["type"]);
      Assert.Contains("rooms.csv", (string)block["text"]);
      Assert.Contains("101,20", (string)block["text"]);

      (block, label) = Attachments.FileToBlock(png);
      // The upper-case extension is still recognised, so the match ignores case.
      Assert.Equal("plan.PNG", label);
      Assert.Equal("image/png", (string)block["source"]["media_type"]);
      // The image data is the file's bytes in base64.
      Assert.Equal("iVBORw==", (string)block["source"]["data"]);

      (block, label) = Attachments.FileToBlock(bin);
      // For a refused file the block is null, and the label starts with the file name and gives
      // the reason.
      Assert.Null(block);
      Assert.StartsWith("data.dwg", label);
      Assert.Contains("not a text file", label);
    }
  }
}
