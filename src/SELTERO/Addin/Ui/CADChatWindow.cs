/*
 * Runs a WPF chat window inside AutoCAD that sends the conversation about the active drawing to a
 * language-model client, runs the tool calls the model asks for against that drawing, and shows
 * the replies in a rich-text transcript. OnSend appends the user message to the shared _messages
 * array and starts RunTurn on a background thread. RunTurn loops through model call, tool dispatch
 * and result append until no more tools are requested, then saves the session and unlocks the UI.
 * Every control change goes through Ui, which marshals the work onto the window's dispatcher
 * thread. Conversations live in _sessions: TouchCurrent keeps them current, ChatSessions.Save
 * writes them to disk, and the model is asked for titles off-thread. Before a question is sent, a
 * context advisor may split or restart a long or off-topic conversation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using SELTERO.Addin.Services;
using BIMAI.CAD.Services;
using Autodesk.AutoCAD.ApplicationServices;

namespace SELTERO.Addin.Ui
{
    /// <summary>
    /// BIM-AI chat for AutoCAD: left sidebar of past conversations (persisted across
    /// sessions), full conversation with multi-turn tool use, file attachments, Stop,
    /// a Send button, write-mode toggle, download-CSV and log saving.
    /// </summary>
    public partial class CADChatWindow : Window
    {
        // ----- Palette -----
        private static readonly Color Primary = Color.FromRgb(37, 99, 235);
        private static readonly Color PrimaryLight = Color.FromRgb(219, 234, 254);
        private static readonly Color Accent = Color.FromRgb(124, 58, 237);
        private static readonly Color Write = Color.FromRgb(217, 119, 6);
        private static readonly Color WriteBg = Color.FromRgb(255, 251, 235);
        private static readonly Color Success = Color.FromRgb(5, 150, 105);
        private static readonly Color Error = Color.FromRgb(220, 38, 38);
        private static readonly Color TextSecondary = Color.FromRgb(100, 116, 139);
        private static readonly Color TextMuted = Color.FromRgb(148, 163, 184);
        private static readonly Color Border = Color.FromRgb(226, 232, 240);
        private static readonly Color Surface = Color.FromRgb(255, 255, 255);
        private static readonly Color Bg = Color.FromRgb(248, 250, 252);
        private static readonly Color Transparent = Colors.Transparent;
        /// <summary>
        /// The two shared brushes are built once and reused by many controls; every other colour
        /// goes through BrC, which makes a new SolidColorBrush on each call.
        /// </summary>
        private static readonly Brush SurfaceBr = BrC(Surface);
        private static readonly Brush BorderBr = BrC(Border);
        private static SolidColorBrush BrC(Color c) => new SolidColorBrush(c);

        /// <summary>
        /// May be null; the constructor then disables Send, and OnSend also returns early on a null
        /// drawing, which covers the Enter-key path as well.
        /// </summary>
        private readonly Document _doc;
        private readonly DeepSeekClient _client;
        private readonly Config _cfg;
        /// <summary>
        /// Wire-format history sent on every model call: objects with role and content, where
        /// content is either a plain string or an array of typed blocks (text, tool_use,
        /// tool_result). A chat change replaces it rather than clearing it, and after TouchCurrent
        /// the active session's Messages points at this same array.
        /// </summary>
        private JsonArray _messages = new JsonArray();
        private bool _writeMode;
        /// <summary>
        /// Timestamped System lines collected by Append; they are written only into the support log
        /// by BuildLog and cleared whenever a new conversation begins.
        /// </summary>
        private readonly List<string> _notes = new List<string>();

        // conversation persistence
        private const int SessionListLimit = 10;
        private List<ChatSession> _sessions = new List<ChatSession>();
        private string _currentId;           // null = unsaved new chat
        /// <summary>
        /// Becomes true when the More item is picked and is never reset, so the list stays
        /// untruncated for the rest of this window's life.
        /// </summary>
        private bool _showAllSessions;
        /// <summary>
        /// Blocks OnSelectSession while RefreshSessionList rebuilds the items, because clearing and
        /// re-adding items, and the IsSelected set in MakeSessionItem, raise SelectionChanged.
        /// </summary>
        private bool _suppressSelect;

        // attachments and context advisor state
        private List<(JsonObject blk, string name)> _attachments = new List<(JsonObject, string)>();
        /// <summary>
        /// Example: declining an advisor prompt at question 12 sets this to 15, so the advisor
        /// stays silent for questions 13 and 14 and checks again at 15.
        /// </summary>
        private int _advisorSuppressUntil; // don't ask again before this question count
        /// <summary>
        /// TouchCurrent appends this to the title of the next session it creates. New chat, switch
        /// and delete reset it to null.
        /// </summary>
        private string _pendingTitleSuffix;  // " (k)" for a compact-split continuation

        // ----- Controls -----
        private ListBox _sessionList;
        private TextBox _inputBox;
        private RichTextBox _transcript;
        private Button _sendBtn, _stopBtn;
        private System.Threading.CancellationTokenSource _turnCts;
        // The turn's worker owns _messages and _turnCts until it ends, also after Stop.
        private System.Threading.Thread _turnThread;
        /// <summary>
        /// Stays true after Stop until the worker thread actually exits. Send, New Chat, switch and
        /// delete check it as well as the Send button's enabled state for that reason.
        /// </summary>
        private bool TurnRunning => _turnThread != null && _turnThread.IsAlive;
        /// <summary>
        /// Set by the worker thread around a run_cad_csharp call and read on the UI thread by
        /// OnStop and SetBusy, hence volatile. While it is set, Stop is refused and kept hidden.
        /// </summary>
        private volatile bool _scriptRunning;
        private Button _licenseBtn;
        private CheckBox _writeToggle;
        private TextBlock _statusText, _attachLabel, _usageLabel;

        private const string LicenseHelpNote = "If there is any connection error or license not showing, make sure you are on the latest installation: vendor.example" + "\n" + "For further questions, contact developer@vendor.example";
        private const string DeveloperEmail = "developer@vendor.example";

        public CADChatWindow(Document doc)
        {
            _doc = doc;
            _cfg = Config.Load();
            _client = new DeepSeekClient(_cfg);

            Title = "BIM-AI Chat v" + Config.AddinVersion;
            Width = 960; Height = 640;
            MinWidth = 640; MinHeight = 420;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 13;
            Background = BrC(Bg);
            // A failure to build the icon is swallowed, so it never stops the window from opening.
            try { Icon = IconFactory.Build(64); } catch { }

            // Must run before anything below, because SetTranscriptText, _sendBtn and
            // RefreshSessionList all use controls that BuildUI creates.
            BuildUI();

            // past conversations — migrate the old single-history file once
            _sessions = ChatSessions.Load();
            // The legacy single-history file is read only when the session store loads empty. The
            // imported entry reaches disk with the next save, after which this branch is skipped.
            if (_sessions.Count == 0)
            {
                // The third value is ignored; when no saved time comes back, the current time is
                // used.
                var (oldMsgs, oldAt, _) = ChatHistory.Load();
                if (oldMsgs != null && oldMsgs.Count > 0)
                    _sessions.Add(new ChatSession
                    {
                        Id = NewSessionId(), Title = MakeTitle(oldMsgs),
                        Saved = oldAt ?? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                        Model = _cfg.Model, Messages = oldMsgs,
                    });
            }

            // The three branches are exclusive, and a missing key is reported ahead of a missing
            // drawing. In both failure cases Send is disabled, and OnSend returns early on the
            // same two conditions.
            if (!_cfg.HasAuth)
            {
                SetTranscriptText("System: No API key configured.\nPlease contact your license provider.\n");
                _sendBtn.IsEnabled = false;
            }
            else if (_doc == null)
            {
                SetTranscriptText("System: No active drawing. Open a DWG and reopen this chat.\n");
                _sendBtn.IsEnabled = false;
            }
            else
            {
                SetTranscriptText(
                    $"System: Ready. Ask me about \"{_doc.Name}\".\n" +
                    "Read mode is on. Tick \"Write mode\" to let me modify the drawing (each change is one undo step). " +
                    "Use \"Attach file\" to add text files to your next message. " +
                    "Past conversations are listed on the left.\n" +
                    $"System: {TrialService.StatusText()}\n");
                SetStatus(TrialService.StatusText());
            }
            // Built after the sessions load, so a migrated legacy session shows at once.
            RefreshSessionList();
            UpdateUsageLabel();
            // Refresh the trial status in the background (non-blocking)
            new System.Threading.Thread(() => { try { TrialService.CheckTrial(); } catch { } })
            { IsBackground = true }.Start();
        }

        // =====================================================================
        //  UI construction
        // =====================================================================
        private void BuildUI()
        {
            // Two columns: a fixed 200-pixel sidebar holding the header, the New Chat button and
            // the session list, and a star-sized main area. Rows are assigned with Grid.SetRow, so
            // the order of Children.Add affects only elements that share a cell.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var sidebar = new Border { Background = SurfaceBr, BorderBrush = BorderBr,
                                       BorderThickness = new Thickness(0, 0, 1, 0) };
            var sideGrid = new Grid { Margin = new Thickness(10, 12, 10, 12) };
            sideGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            sideGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            sideGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var hdr = new TextBlock { Text = "CONVERSATIONS", FontWeight = FontWeights.SemiBold,
                                      FontSize = 11, Foreground = BrC(TextMuted), Margin = new Thickness(0, 0, 0, 10) };
            Grid.SetRow(hdr, 0);
            sideGrid.Children.Add(hdr);

            var newBtn = new Button
            {
                Content = "+ New Chat", Height = 30, FontSize = 12, Padding = new Thickness(14, 0, 14, 0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Foreground = BrC(Primary), BorderBrush = BrC(Primary), Background = SurfaceBr,
                Margin = new Thickness(0, 0, 0, 8),
            };
            newBtn.Click += OnNewChat;
            Grid.SetRow(newBtn, 1);
            sideGrid.Children.Add(newBtn);

            _sessionList = new ListBox
            {
                BorderThickness = new Thickness(0), FontSize = 12,
                Background = BrC(Transparent),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
            };
            // Selecting an item drives conversation switching; OnSelectSession handles the
            // suppress, More and busy checks.
            _sessionList.SelectionChanged += OnSelectSession;
            var sessionBorder = new Border
            {
                BorderBrush = BorderBr, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6), Background = SurfaceBr, Padding = new Thickness(0),
                Child = _sessionList,
            };
            Grid.SetRow(sessionBorder, 2);
            sideGrid.Children.Add(sessionBorder);

            sidebar.Child = sideGrid;
            Grid.SetColumn(sidebar, 0);
            grid.Children.Add(sidebar);

            // Main rows are indexed 0 to 6: header 0, transcript 1, status 2, attachment label 3,
            // input 4, buttons 6.
            var main = new Grid { Margin = new Thickness(16, 12, 16, 12) };
            main.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // header
            main.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            main.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // status
            main.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // attach label
            main.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // input + stop row
            main.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            main.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // buttons row

            var header = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            _writeToggle = new CheckBox
            {
                Content = "Write mode — allow drawing changes",
                FontSize = 12, FontWeight = FontWeights.SemiBold,
                Foreground = BrC(Write), VerticalAlignment = VerticalAlignment.Center,
            };
            // RunTurn reads _writeMode again on every model call, so ticking or unticking the box
            // mid-turn affects the remaining rounds of that turn.
            _writeToggle.Checked += (s, e) => _writeMode = true;
            _writeToggle.Unchecked += (s, e) => _writeMode = false;
            var writeBox = new Border
            {
                Background = BrC(WriteBg), BorderBrush = BrC(Write),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 4, 10, 4), Child = _writeToggle,
            };
            Grid.SetColumn(writeBox, 0);
            header.Children.Add(writeBox);

            _licenseBtn = new Button
            {
                Content = "License...", Height = 26, Padding = new Thickness(8, 0, 8, 0),
                FontSize = 11, Cursor = System.Windows.Input.Cursors.Hand,
                Background = SurfaceBr, BorderBrush = BorderBr, BorderThickness = new Thickness(1),
            };
            _licenseBtn.Click += OnLicense;
            Grid.SetColumn(_licenseBtn, 2);
            header.Children.Add(_licenseBtn);

            Grid.SetRow(header, 0);
            main.Children.Add(header);

            // IsDocumentEnabled lets the buttons embedded through BlockUIContainer and
            // InlineUIContainer (options, Yes/No, Download CSV) take clicks inside this read-only
            // box.
            _transcript = new RichTextBox
            {
                IsReadOnly = true, BorderThickness = new Thickness(0),
                Background = BrC(Transparent),
                FontFamily = new FontFamily("Segoe UI"), FontSize = 13,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                IsDocumentEnabled = true,
                Padding = new Thickness(10),
            };
            var transcriptBorder = new Border
            {
                BorderBrush = BorderBr, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6), Background = SurfaceBr,
                Padding = new Thickness(0), Margin = new Thickness(0, 0, 0, 6),
                Child = _transcript,
            };
            Grid.SetRow(transcriptBorder, 1);
            main.Children.Add(transcriptBorder);

            // The writable input box — multi-line, with its rounded border drawn on a
            // wrapping Border.
            _inputBox = new TextBox
            {
                Height = 70, BorderThickness = new Thickness(0),
                Padding = new Thickness(6, 4, 6, 4),
                TextWrapping = TextWrapping.Wrap, AcceptsReturn = true,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                VerticalContentAlignment = VerticalAlignment.Top,
                Background = SurfaceBr,
            };
            // The box handles Enter itself (AcceptsReturn), so the key is caught before it, in
            // PreviewKeyDown.
            _inputBox.PreviewKeyDown += (s, e) =>
            {
                // Only a bare Enter sends. With Shift or any other modifier the key falls through,
                // and the TextBox inserts a line break because AcceptsReturn is true.
                if (e.Key == System.Windows.Input.Key.Enter &&
                    System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.None)
                {
                    // OnSend reads neither argument, so the keyboard path and the button path
                    // behave the same.
                    OnSend(null, null);
                    e.Handled = true;
                }
            };
            var inputBorder = new Border
            {
                BorderBrush = BorderBr, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6), Background = SurfaceBr,
                Padding = new Thickness(4), Child = _inputBox,
            };

            _stopBtn = new Button
            {
                Content = "Stop thinking",
                Visibility = Visibility.Collapsed,
                Height = 42, Width = 150, FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = BrC(Colors.White), Background = BrC(Error),
                BorderThickness = new Thickness(0), Cursor = System.Windows.Input.Cursors.Hand,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "Stop the current AI response",
            };
            _stopBtn.Click += OnStop;
            // Both children overlap in the same grid cell: the Stop button sits on top
            // of the input, centred, while a turn is running.
            var inputRow = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            // The later child draws on top, so _stopBtn must be added after inputBorder to cover
            // it.
            inputRow.Children.Add(inputBorder);
            inputRow.Children.Add(_stopBtn);
            Grid.SetRow(inputRow, 4);
            main.Children.Add(inputRow);

            _statusText = new TextBlock
            {
                FontSize = 11, Foreground = BrC(TextSecondary),
                Margin = new Thickness(4, 0, 4, 4), Text = "Ready.",
            };
            Grid.SetRow(_statusText, 2);
            main.Children.Add(_statusText);

            _attachLabel = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap, Foreground = BrC(Success),
                FontSize = 11, Margin = new Thickness(4, 0, 4, 4), Text = "",
            };
            Grid.SetRow(_attachLabel, 3);
            main.Children.Add(_attachLabel);

            // Bottom button row
            // (Attach file | Clear   Token usage   Help   Send)
            var btnRow = new Grid();
            btnRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });   // attach | clear
            btnRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // spacer
            btnRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });   // token usage
            btnRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });   // help
            btnRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });   // send

            var attachRow = new StackPanel { Orientation = Orientation.Horizontal };
            var attachBtn = new Button
            {
                Content = "Attach file", Height = 30, FontSize = 11, Width = 80,
                Margin = new Thickness(0, 0, 4, 0),
                Background = SurfaceBr, BorderBrush = BorderBr, BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = "Attach a text file",
            };
            attachBtn.Click += OnAttach;
            var clearBtn = new Button
            {
                Content = "Clear", Height = 30, FontSize = 11, Width = 50,
                Margin = new Thickness(0, 0, 4, 0),
                Background = SurfaceBr, BorderBrush = BorderBr, BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = "Remove all attachments",
            };
            clearBtn.Click += OnClearAttachments;
            attachRow.Children.Add(attachBtn);
            attachRow.Children.Add(clearBtn);
            Grid.SetColumn(attachRow, 0);
            btnRow.Children.Add(attachRow);

            _usageLabel = new TextBlock
            {
                FontSize = 11, Foreground = BrC(TextSecondary),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 14, 0),
                Text = "",
            };
            Grid.SetColumn(_usageLabel, 2);
            btnRow.Children.Add(_usageLabel);

            var helpLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0), FontSize = 10 };
            var helpLink = new Hyperlink { Foreground = BrC(TextMuted) };
            helpLink.Inlines.Add(new Run("Help: send log →"));
            helpLink.Click += OnSendLog;
            helpLabel.Inlines.Add(helpLink);
            Grid.SetColumn(helpLabel, 3);
            btnRow.Children.Add(helpLabel);

            // IsDefault lets Enter trigger Send from other focused controls in the window; in the
            // input box, Enter is taken by the PreviewKeyDown handler above.
            _sendBtn = new Button
            {
                Content = "Send →", Height = 40, Width = 130, FontSize = 15, FontWeight = FontWeights.SemiBold,
                Foreground = BrC(Colors.White), Background = BrC(Accent),
                BorderThickness = new Thickness(0), Cursor = System.Windows.Input.Cursors.Hand,
                IsDefault = true, ToolTip = "Send message",
            };
            _sendBtn.Click += OnSend;
            Grid.SetColumn(_sendBtn, 4);
            btnRow.Children.Add(_sendBtn);

            Grid.SetRow(btnRow, 6);
            main.Children.Add(btnRow);

            Grid.SetColumn(main, 1);
            grid.Children.Add(main);

            Content = grid;
        }

        // =====================================================================
        //  Transcript helpers
        // =====================================================================
        private void Ui(Action a) { Dispatcher.Invoke(a); }

        /// <summary>
        /// Replaces the whole transcript with one plain paragraph, so any rendered tables and
        /// buttons from earlier entries are discarded. Used at startup and when a conversation
        /// starts, opens or is deleted.
        /// </summary>
        private void SetTranscriptText(string text)
        {
            Ui(() =>
            {
                var doc = _transcript.Document;
                doc.Blocks.Clear();
                doc.Blocks.Add(new Paragraph(new Run(text)));
                _transcript.ScrollToEnd();
            });
        }

        /// <summary>
        /// System lines go into _notes before the UI dispatch, so that list is written on whichever
        /// thread calls Append.
        /// </summary>
        private void Append(string role, string text, string reasoning = null)
        {
            if (role == "System")
                _notes.Add($"[{DateTime.Now:HH:mm:ss}] {text}");

            Ui(() =>
            {
                var doc = _transcript.Document;
                // The spacer paragraph is skipped for the very first block, so the transcript does
                // not open with a gap.
                if (doc.Blocks.Count > 0)
                    doc.Blocks.Add(new Paragraph { Margin = new Thickness(0, 2, 0, 0) });

                var roleColor = role == "You" ? Colors.DodgerBlue
                              : role == "System" ? Colors.Gray
                              : Colors.MediumVioletRed;

                doc.Blocks.Add(new Paragraph(new Run($"{role}:"))
                {
                    Foreground = BrC(roleColor),
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 0, 0, 2),
                });

                // Reasoning, when given, is rendered by MakeReasoningBlock above the reply text.
                if (!string.IsNullOrEmpty(reasoning))
                    doc.Blocks.Add(MakeReasoningBlock(reasoning));

                // Renderers are tried in a fixed order and only one applies: a pipe plus a triple
                // dash means a table, then a Yes/No marker, then a trailing list. A table message
                // that also ends with options therefore gets no option buttons.
                if (text.Contains("|") && text.Contains("---"))
                {
                    RenderMarkdownToDoc(doc, text);
                }
                else if (HasYesNo(text))
                {
                    RenderYesNo(doc, text);
                }
                else if (HasSuggestions(text))
                {
                    RenderWithSuggestions(doc, text);
                }
                else
                {
                    doc.Blocks.Add(new Paragraph(new Run(text)));
                }
                _transcript.ScrollToEnd();
            });
        }

        private void SetStatus(string text) { Ui(() => { _statusText.Text = text; }); }

        /// <summary>
        /// The peak-hour notice or Ready. is chosen from Config's time check at the moment of the
        /// call.
        /// </summary>
        private void SetIdleStatus()
        {
            SetStatus(Config.IsPeakHourNow ? Config.PeakStatusText : "Ready.");
        }

        private void UpdateUsageLabel()
        {
            Ui(() => { _usageLabel.Text = UsageTracker.StatusText(); });
        }

        // Convert a yes/no question into a direct action for the suggestion button
        private static string QuestionToAction(string text)
        {
            // Text that neither ends in ? nor starts with one of the listed words is returned
            // unchanged. Example: Would you like me to add dimensions? loses the ?, then the
            // Would-you-like prefix, and becomes Add dimensions. What and How questions lose only
            // the question mark, since no pattern below strips them.
            if (string.IsNullOrEmpty(text)) return text;
            if (!text.EndsWith("?") &&
                !text.StartsWith("Should ", StringComparison.OrdinalIgnoreCase) &&
                !text.StartsWith("Do ", StringComparison.OrdinalIgnoreCase) &&
                !text.StartsWith("Would ", StringComparison.OrdinalIgnoreCase) &&
                !text.StartsWith("Can ", StringComparison.OrdinalIgnoreCase) &&
                !text.StartsWith("What ", StringComparison.OrdinalIgnoreCase) &&
                !text.StartsWith("How ", StringComparison.OrdinalIgnoreCase))
                return text;

            // Strip the trailing question mark
            text = text.TrimEnd('?').Trim();

            // Remove common question prefixes
            text = System.Text.RegularExpressions.Regex.Replace(
                text, @"^(Should (I|we)\s+)?",
                "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Each pattern's optional group makes the Replace a no-op when its prefix is absent.
            // The four run in sequence on the running result, and only a leading prefix is
            // removed.
            text = System.Text.RegularExpressions.Regex.Replace(
                text, @"^(Do (you|I|we) (want|need) (to|me to)\s+)?",
                "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            text = System.Text.RegularExpressions.Regex.Replace(
                text, @"^(Would you like (me to|to)\s+)?",
                "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            text = System.Text.RegularExpressions.Regex.Replace(
                text, @"^(Can (I|you)\s+)?",
                "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            // Capitalise first letter
            if (text.Length > 0)
                text = char.ToUpper(text[0]) + text.Substring(1);

            // If stripping leaves nothing, as with a bare ?, the button reads Proceed.
            return string.IsNullOrEmpty(text) ? "Proceed" : text;
        }

        // Whether the text ends with a (Yes/No) choice
        private static bool HasYesNo(string text) =>
            text.IndexOf("(Yes/No)", StringComparison.OrdinalIgnoreCase) >= 0 ||
            text.IndexOf("(Yes / No)", StringComparison.OrdinalIgnoreCase) >= 0;

        // Whether the text ends with a numbered follow-up list (2+ items)
        private static bool HasSuggestions(string text)
        {
            // Blank lines are dropped first, so the count works on content lines only. The scan
            // walks up from the last line over at most five lines and stops at the first non-list
            // line only after a match. A list followed by one closing sentence therefore still
            // counts.
            var lines = text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            if (lines.Count < 2) return false;
            int suggestionCount = 0;
            // Scan the last 5 lines from the end
            for (int i = lines.Count - 1; i >= Math.Max(0, lines.Count - 5); i--)
            {
                // A line counts when it has up to two asterisks, then either a number with . or )
                // and a space, or a dash or bullet and a space.
                if (System.Text.RegularExpressions.Regex.IsMatch(lines[i],
                    @"^\*{0,2}(\d+[\.\)]\s|[-•]\s)"))
                    suggestionCount++;
                else if (suggestionCount > 0)
                    break;
            }
            return suggestionCount >= 2;
        }

        // Render text with numbered follow-up lines as clickable buttons
        private void RenderWithSuggestions(FlowDocument doc, string text)
        {
            // Every line is sorted, not only the trailing ones, so any numbered or bulleted line
            // anywhere in the message becomes a button and leaves the body text.
            var lines = text.Split('\n');
            var mainLines = new List<string>();
            var suggestions = new List<string>();

            foreach (var line in lines)
            {
                string trimmed = line.Trim();
                // Group 2 holds the item text, and trailing asterisks from bold markup are
                // trimmed, so **1. Add layer** shows as Add layer.
                var numMatch = System.Text.RegularExpressions.Regex.Match(trimmed, @"^\*{0,2}(\d+)[\.\)]\s+(.+)$");
                bool isSuggestion = numMatch.Success;
                string display = isSuggestion ? numMatch.Groups[2].Value.Trim().TrimEnd('*').Trim() : null;

                if (!isSuggestion && System.Text.RegularExpressions.Regex.IsMatch(trimmed, @"^\*{0,2}[-•]\s+"))
                {
                    isSuggestion = true;
                    // For bullets, the text after the first space is kept, so - Purge layers gives
                    // Purge layers.
                    display = trimmed.Substring(trimmed.IndexOf(' ') + 1).Trim().TrimEnd('*').Trim();
                }

                // Body lines keep their untrimmed text, so their indentation survives in the
                // paragraph.
                if (isSuggestion && display != null)
                    suggestions.Add(display);
                else
                    mainLines.Add(line);
            }

            string mainText = string.Join("\n", mainLines).Trim();
            if (!string.IsNullOrEmpty(mainText))
                doc.Blocks.Add(new Paragraph(new Run(mainText)));

            if (suggestions.Count > 0)
            {
                doc.Blocks.Add(new Paragraph(new Run("Choose an option:"))
                {
                    FontStyle = FontStyles.Italic,
                    Foreground = BrC(TextSecondary),
                    Margin = new Thickness(0, 6, 0, 4),
                });

                var panel = new WrapPanel
                {
                    Margin = new Thickness(0, 0, 0, 4)
                };
                foreach (var sug in suggestions)
                {
                    // Label and Tag both carry the rewritten action text. A click only fills the
                    // input box; the user still has to send it.
                    string actionText = QuestionToAction(sug);
                    var btn = new Button
                    {
                        Content = actionText,
                        Margin = new Thickness(0, 0, 6, 4),
                        Padding = new Thickness(10, 4, 10, 4),
                        FontSize = 12,
                        Background = BrC(PrimaryLight),
                        BorderBrush = BrC(Primary),
                        BorderThickness = new Thickness(1),
                        Cursor = System.Windows.Input.Cursors.Hand,
                        Tag = actionText, // action text for the click handler
                    };
                    btn.Click += OnSuggestionClick;
                    panel.Children.Add(btn);
                }
                doc.Blocks.Add(new BlockUIContainer(panel));
            }
        }

        // Render a question followed by Yes/No buttons
        private void RenderYesNo(FlowDocument doc, string text)
        {
            // Only a marker at the very end is removed. HasYesNo matches one anywhere, so a marker
            // in the middle stays in the question while the buttons still appear.
            string question = System.Text.RegularExpressions.Regex.Replace(
                text, @"\s*\(\s*Yes\s*/\s*No\s*\)\s*$",
                "", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Trim();

            if (!string.IsNullOrEmpty(question))
                doc.Blocks.Add(new Paragraph(
                    new Run(question)));

            var panel = new WrapPanel
            {
                Margin = new Thickness(0, 0, 0, 4)
            };
            // Each button's Tag is its label, and OnYesNoClick copies it into the input box.
            foreach (var option in new[] { "Yes", "No" })
            {
                bool isYes = option == "Yes";
                var btn = new Button
                {
                    Content = option,
                    Margin = new Thickness(0, 0, 6, 4),
                    Padding = new Thickness(18, 4, 18, 4),
                    FontSize = 12,
                    Background = isYes
                        ? BrC(PrimaryLight)
                        : BrC(Border),
                    BorderBrush = isYes
                        ? BrC(Primary)
                        : BrC(TextSecondary),
                    BorderThickness = new Thickness(1),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Tag = option,
                };
                btn.Click += OnYesNoClick;
                panel.Children.Add(btn);
            }
            doc.Blocks.Add(new BlockUIContainer(panel));
        }

        // Parse "| a | b |" lines into a WPF Table with a header row + Download CSV
        private static void RenderMarkdownToDoc(FlowDocument doc, string markdown)
        {
            // Every line that starts and ends with a pipe is collected into one table, wherever it
            // sits. When a table is built, only the table and a Download CSV button are shown, not
            // the surrounding prose.
            var rawLines = markdown.Split('\n');
            var rows = new List<string[]>();
            int headerIdx = -1;
            for (int li = 0; li < rawLines.Length; li++)
            {
                string trimmed = rawLines[li].Trim();
                if (trimmed.StartsWith("|") && trimmed.EndsWith("|"))
                {
                    var cells = trimmed.Trim('|').Split('|').Select(c => c.Trim()).ToArray();
                    // A line is a separator only if every cell is non-empty and made only of
                    // dashes and colons, as in |---|:--:|. One empty cell makes it a data row.
                    bool isSep = cells.All(c => c.Length > 0 && c.All(ch => ch == '-' || ch == ':'));
                    // Example: header, separator, two data rows gives rows = 3 and headerIdx = 1.
                    // Row 0 becomes the header row and rows 1–2 the data rows.
                    if (isSep) headerIdx = rows.Count;
                    else rows.Add(cells);
                }
            }

            // Without a separator, or when the separator comes after every row, the raw text is
            // shown as one paragraph.
            if (rows.Count == 0 || headerIdx < 0 || headerIdx >= rows.Count)
            {
                doc.Blocks.Add(new Paragraph(new Run(markdown)));
                return;
            }
            // Rows before the separator are header rows and the rest are data rows. With several
            // separators only the last counts, because headerIdx is overwritten.
            var headerRows = new List<string[]>();
            var dataRows = new List<string[]>();
            for (int k = 0; k < rows.Count; k++)
            {
                if (k < headerIdx) headerRows.Add(rows[k]);
                else dataRows.Add(rows[k]);
            }
            if (headerRows.Count == 0 && dataRows.Count == 0) { doc.Blocks.Add(new Paragraph(new Run(markdown))); return; }

            // The column count comes from the first header row, so longer rows are cut and shorter
            // ones padded. Example: header a|b|c with data row x|y gives three columns and an
            // empty third cell.
            int colCount = (headerRows.Count > 0 ? headerRows[0] : dataRows[0]).Length;
            var table = new Table { CellSpacing = 0 };
            table.BorderBrush = BrC(Colors.LightGray);
            table.BorderThickness = new Thickness(1);
            table.Margin = new Thickness(0, 4, 0, 8);
            for (int i = 0; i < colCount; i++)
                table.Columns.Add(new TableColumn { Width = GridLength.Auto });
            var group = new TableRowGroup();

            foreach (var cells in headerRows)
            {
                var row = new TableRow { Background = BrC(Color.FromRgb(232, 236, 240)) };
                for (int i = 0; i < colCount; i++)
                    row.Cells.Add(new TableCell(new Paragraph(
                        new Run(i < cells.Length ? cells[i] : "") { FontWeight = FontWeights.SemiBold })
                    { Margin = new Thickness(0) })
                    {
                        Padding = new Thickness(6, 3, 6, 3),
                        BorderBrush = BrC(Colors.LightGray),
                        BorderThickness = new Thickness(0, 0, 1, 1)
                    });
                group.Rows.Add(row);
            }

            // Data rows alternate between two backgrounds, starting with the plain one.
            bool alt = false;
            foreach (var cells in dataRows)
            {
                var row = new TableRow { Background = BrC(alt ? Color.FromRgb(245, 247, 250) : Colors.White) };
                for (int i = 0; i < colCount; i++)
                    row.Cells.Add(new TableCell(new Paragraph(
                        new Run(i < cells.Length ? cells[i] : ""))
                    { Margin = new Thickness(0), FontSize = 12 })
                    {
                        Padding = new Thickness(6, 2, 6, 2),
                        BorderBrush = BrC(Colors.LightGray),
                        BorderThickness = new Thickness(0, 0, 1, 1)
                    });
                group.Rows.Add(row);
                alt = !alt;
            }

            table.RowGroups.Add(group);
            doc.Blocks.Add(table);

            var csvBtn = new Button { Content = "Download CSV", FontSize = 11, Padding = new Thickness(8, 2, 8, 2) };
            // The handler captures the raw markdown, so the CSV is parsed again by ParseTableRows
            // at click time. It keeps full rows even where the table above padded or cut them.
            csvBtn.Click += (s, e) => DownloadCsv(markdown);
            doc.Blocks.Add(new Paragraph(new InlineUIContainer(csvBtn)) { Margin = new Thickness(0, 0, 0, 8) });
        }

        /// <summary>
        /// Asks for a path and writes each row as a comma-joined line in UTF-8. Any exception,
        /// including a failed write, becomes a warning box instead of leaving the click handler.
        /// </summary>
        private static void DownloadCsv(string markdown)
        {
            try
            {
                var rows = ParseTableRows(markdown);
                // With no pipe rows, it returns before the dialog opens.
                if (rows.Count == 0) return;
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "CSV files (*.csv)|*.csv",
                    FileName = "table.csv"
                };
                if (dlg.ShowDialog() != true) return;
                var sb = new System.Text.StringBuilder();
                foreach (var row in rows)
                    sb.AppendLine(string.Join(",", row.Select(CsvCell)));
                File.WriteAllText(dlg.FileName, sb.ToString(),
                    System.Text.Encoding.UTF8);
            }
            catch (Exception ex)
            {
                MessageBox.Show("The CSV file was not saved:\n" + ex.Message, "Download CSV",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // Extract data rows from a markdown table (skips the separator row)
        private static List<string[]> ParseTableRows(string markdown)
        {
            // Same line and separator rules as RenderMarkdownToDoc, but header and data rows come
            // back together in order, so the CSV's first line is the header.
            var rows = new List<string[]>();
            foreach (var line in markdown.Split('\n'))
            {
                string trimmed = line.Trim();
                if (trimmed.StartsWith("|") && trimmed.EndsWith("|"))
                {
                    var cells = trimmed.Trim('|').Split('|').Select(c => c.Trim()).ToArray();
                    bool isSep = cells.All(c => c.Length > 0 && c.All(ch => ch == '-' || ch == ':'));
                    if (!isSep) rows.Add(cells);
                }
            }
            return rows;
        }

        // Escape a CSV cell (commas, quotes, newlines)
        private static string CsvCell(string c)
        {
            // Null becomes empty. A cell with a comma, quote or newline is wrapped in quotes with
            // inner quotes doubled, so a"b,c becomes "a""b,c".
            c = c ?? "";
            if (c.Contains(",") || c.Contains("\"") || c.Contains("\n"))
                return "\"" + c.Replace("\"", "\"\"") + "\"";
            return c;
        }

        // Handle suggestion button click — put its text into the input box
        private void OnSuggestionClick(object sender, RoutedEventArgs e)
        {
            // Ignored while the input is disabled, so clicking an old button during a turn does
            // nothing. Otherwise it replaces any typed text and puts the caret at the end.
            string text = (sender as Button)?.Tag as string ?? "";
            if (string.IsNullOrEmpty(text) || !_inputBox.IsEnabled) return;
            _inputBox.Text = text;
            _inputBox.CaretIndex = _inputBox.Text.Length;
            _inputBox.Focus();
        }

        private void OnYesNoClick(object sender, RoutedEventArgs e)
        {
            // Same rules as OnSuggestionClick, with Yes or No as the text.
            string choice = (sender as Button)?.Tag as string ?? "";
            if (string.IsNullOrEmpty(choice) || !_inputBox.IsEnabled) return;
            _inputBox.Text = choice;
            _inputBox.CaretIndex = _inputBox.Text.Length;
            _inputBox.Focus();
        }

        // =====================================================================
        //  Busy state
        // =====================================================================
        private void SetBusy(bool busy)
        {
            // Send and the input box are toggled together. Stop is shown only when busy and no
            // script is running, so a busy state entered during run_cad_csharp keeps Stop hidden.
            Ui(() =>
            {
                _sendBtn.IsEnabled = !busy;
                _inputBox.IsEnabled = !busy;
                _inputBox.Background = busy
                    ? BrC(Color.FromRgb(241, 245, 249))
                    : BrC(Surface);
                _stopBtn.Visibility = (busy && !_scriptRunning) ? Visibility.Visible : Visibility.Collapsed;
            });
        }

        // =====================================================================
        //  Stop / Send
        // =====================================================================
        private void OnStop(object sender, RoutedEventArgs e)
        {
            // Cancelling only asks the worker to stop: the UI unlocks at once while the thread may
            // still be inside a model call or tool, which is why TurnRunning guards later actions.
            // During a script, Stop is refused outright.
            if (_scriptRunning)
            {
                SetStatus("Script is running, do not interrupt.");
                return;
            }
            // The source is null once a worker has finished; any exception from Cancel is
            // swallowed.
            try { _turnCts?.Cancel(); } catch { }
            Append("System", "Stopped.");
            SetBusy(false);
        }

        private void OnSend(object sender, RoutedEventArgs e)
        {
            // A send needs text or at least one attachment. With attachments only, no text block
            // is added to the message.
            string text = (_inputBox.Text ?? "").Trim();
            if (string.IsNullOrEmpty(text) && _attachments.Count == 0) return;
            if (!_cfg.HasAuth || _doc == null) return;
            // After Stop the UI is free before the old worker ends, and one worker at a time may
            // change the history.
            if (TurnRunning)
            {
                SetStatus("The stopped turn is still finishing. Please send again in a moment.");
                return;
            }

            // The trial limit is checked before the question is counted, so a blocked send uses no
            // allowance.
            if (TrialService.IsTrialMode() && UsageTracker.IsTrialLimitReached)
            {
                NotifyTrialLimit();
                return;
            }

            UsageTracker.RecordQuestion();
            UpdateUsageLabel();

            // The advisor may show dialogs and call the model on this UI thread before the message
            // is added. Any result other than KeepChat finalizes the current chat and starts a new
            // history; only SplitWithCompact carries a summary.
            var advice = AdvisorCheck(text);
            if (advice != AdvisorDecision.KeepChat)
            {
                // The summary is built from a deep copy taken before FinalizeCurrent, so it
                // reflects the old conversation even though _messages is replaced right after.
                JsonArray pre = (JsonArray)_messages.DeepClone();
                string summary = null;
                if (advice == AdvisorDecision.SplitWithCompact)
                    summary = ContextAdvisor.BuildCompact(_client, pre, "AutoCAD");
                // Must run before FinalizeCurrent: it renames the old session with (1) when needed
                // and sets the suffix that TouchCurrent later gives the new session.
                if (advice == AdvisorDecision.SplitWithCompact) ApplySplitNumbering();
                else _pendingTitleSuffix = null;
                FinalizeCurrent();
                _currentId = null;
                _messages = new JsonArray();
                _notes.Clear();
                if (advice == AdvisorDecision.SplitWithCompact)
                {
                    // The summary sits at the head of the new history as an assistant message, so
                    // the first user message still supplies the new session's fallback title.
                    _messages.Add(Msg("assistant", TextBlocks("[Earlier conversation summary]\n" + summary)));
                    SetTranscriptText("System: Continued in a new conversation carrying a summary of the previous chat.\n");
                    RefreshSessionList();
                }
                else
                {
                    SetTranscriptText(_doc != null
                        ? $"System: New conversation started. Ask me about \"{_doc.Name}\".\n"
                        : "System: New conversation started.\n");
                    RefreshSessionList();
                }
            }
            _inputBox.Text = "";
            // Sync write mode with the toggle for this turn
            _writeMode = _writeToggle.IsChecked == true;

            // attachments -> prepend text/image content blocks to the user message
            var blocks = _attachments.Select(a => a.blk).ToList();
            // Attachments are consumed by this send: the list is replaced and the label emptied
            // before the turn starts, whatever the turn's outcome.
            var names = _attachments.Select(a => a.name).ToList();
            _attachments = new List<(JsonObject, string)>();
            UpdateAttachLabel();

            string displayText = string.IsNullOrEmpty(text) ? "(no text)" : text;
            if (names.Count > 0) displayText += "\n[attached: " + string.Join(", ", names) + "]";
            Append("You", displayText);

            // Clean up any trailing unanswered user turn (a previous cancelled send)
            if (_messages.Count > 0 && NodeStr((JsonObject)_messages[_messages.Count - 1], "role") == "user")
                _messages.Add(Msg("assistant", TextBlocks("[previous turn produced no response]")));

            // Attachment blocks come first and the typed text last, in one content array; a
            // message without attachments uses plain string content. Each block is deep-cloned
            // because a JsonNode can have only one parent.
            if (blocks.Count > 0)
            {
                var parts = new JsonArray();
                foreach (var b in blocks) parts.Add(b.DeepClone());
                if (!string.IsNullOrEmpty(text))
                    parts.Add(new JsonObject { ["type"] = "text", ["text"] = text });
                _messages.Add(Msg("user", parts));
            }
            else
            {
                _messages.Add(new JsonObject { ["role"] = "user", ["content"] = text });
            }

            // Each turn gets a new token source. The worker reads it through this field, and
            // RunTurn's finally sets the field to null.
            _turnCts = new System.Threading.CancellationTokenSource();
            SetBusy(true);
            SetStatus("Thinking...");
            // The thread is stored so TurnRunning can tell whether the worker is still alive after
            // Stop.
            _turnThread = new System.Threading.Thread(() => RunTurn()) { IsBackground = true };
            _turnThread.Start();
        }

        // Ask the user what to do when the conversation is long or the question
        // looks unrelated.
        private AdvisorDecision AdvisorCheck(string text)
        {
            // asked counts the question about to be sent. Below 10 (the SessionListLimit value) or
            // inside a suppression window, nothing is asked. From 10 to 19 a prompt appears only
            // with at least 6000 estimated tokens and an Unrelated verdict. From 20 on a new
            // conversation is always offered, and Yes then picks a compact split for a related
            // question or a clean new chat otherwise.
            int asked = ContextAdvisor.CountQuestions(_messages) + 1;
            if (asked < SessionListLimit || asked < _advisorSuppressUntil)
                return AdvisorDecision.KeepChat;
            bool isLong = asked >= 20;
            if (!isLong && ChatSession.EstimateTokens(_messages) < 6000)
                return AdvisorDecision.KeepChat;
            if (!isLong)
            {
                // A model call made on the UI thread. Any verdict other than Unrelated keeps the
                // chat without a prompt.
                var (verdict, reason) = ContextAdvisor.JudgeRelevance(_client, _messages, text);
                if (verdict != ContextAdvisor.Verdict.Unrelated) return AdvisorDecision.KeepChat;
                string why = string.IsNullOrWhiteSpace(reason)
                    ? "the topic differs from this conversation." : reason;
                if (!Confirm("New conversation suggested",
                        "This question appears unrelated to the current conversation.\n\n"
                        + "A new conversation will answer it faster and more accurately.\n"
                        + "Reason: " + why + "\n\n"
                        + "Yes = start a new conversation and ask there.\n"
                        + "No = keep this conversation."))
                {
                    _advisorSuppressUntil = asked + 3;
                    return AdvisorDecision.KeepChat;
                }
                return AdvisorDecision.NewChat;
            }
            if (!Confirm("New conversation recommended",
                    $"This conversation is long ({asked - 1} questions).\n\n"
                    + "A new conversation improves performance and saves context.\n\n"
                    + "Yes = continue in a new conversation.\n"
                    + "No = keep this conversation."))
            {
                _advisorSuppressUntil = asked + 3;
                return AdvisorDecision.KeepChat;
            }
            var (verdictLong, _) = ContextAdvisor.JudgeRelevance(_client, _messages, text);
            return verdictLong != ContextAdvisor.Verdict.Unrelated
                ? AdvisorDecision.SplitWithCompact : AdvisorDecision.NewChat;
        }

        // Number a continued conversation's title: "<base> (1)" then "<base> (2)" ...
        private void ApplySplitNumbering()
        {
            // TouchCurrent first makes sure the old chat exists in _sessions with a title. If that
            // title ends in (k), the new chat gets the suffix (k+1); otherwise the old title
            // becomes base (1) and the new chat gets (2). Example: an old title ending in (2)
            // gives the next chat (3).
            TouchCurrent();
            var cur = FindSession(_currentId);
            int next = 2;
            if (cur != null)
            {
                int? k = ContextAdvisor.NumSuffix(cur.Title);
                if (k.HasValue) next = k.Value + 1;
                else if (!string.IsNullOrEmpty(cur.Title))
                    cur.Title = ContextAdvisor.StripNumSuffix(cur.Title) + " (1)";
            }
            _pendingTitleSuffix = " (" + next + ")";
        }

        // Agent loop — runs on a background thread, keeps calling the model until it
        // stops asking for tools.
        private void RunTurn()
        {
            // Runs entirely on the worker thread and reads and appends _messages without locks;
            // the TurnRunning checks in the UI handlers keep other writers out until it exits.
            // Every exit, including Stop and errors, reaches the finally block that saves and
            // unlocks.
            try
            {
                int rounds = 0;
                while (true)
                {
                    // The tool list and write flag are rebuilt from _writeMode each round. An
                    // OperationCanceledException from this call is caught below, and the turn ends
                    // without a message.
                    var resp = _client.Send(_messages,
                        CadToolSchemas.BuildTools(_writeMode), _writeMode,
                        _turnCts?.Token ?? default(System.Threading.CancellationToken));
                    // A failure is still recorded as an assistant message, so the history ends
                    // with an assistant turn and the next user message does not follow a dangling
                    // one.
                    if (NodeStr(resp, "type") == "error")
                    {
                        string body = (resp["error"] ?? (JsonNode)resp).ToJsonString();
                        Append("System", "API error: " + body);
                        _messages.Add(Msg("assistant", TextBlocks("[request failed: " + body + "]")));
                        break;
                    }

                    var content = resp["content"] as JsonArray ?? new JsonArray();
                    // The content is deep-cloned because it stays attached to resp. The model's
                    // reasoning, when present, is kept under reasoning_content.
                    var assistantMsg = Msg("assistant", content.DeepClone());
                    string reasoningText = NodeStr(resp, "reasoning");
                    if (!string.IsNullOrEmpty(reasoningText))
                        assistantMsg["reasoning_content"] = reasoningText;
                    _messages.Add(assistantMsg);

                    // Text blocks are shown joined, and tool_use blocks run below, so a reply with
                    // both shows its text before its tools run. Reasoning is shown only together
                    // with text.
                    var texts = content.OfType<JsonObject>()
                        .Where(b => NodeStr(b, "type") == "text")
                        .Select(b => NodeStr(b, "text"))
                        .Where(s => !string.IsNullOrEmpty(s)).ToList();
                    var calls = content.OfType<JsonObject>()
                        .Where(b => NodeStr(b, "type") == "tool_use").ToList();

                    if (texts.Count > 0)
                        Append("AI assistance", string.Join("\n", texts), reasoningText);

                    // Tokens are added per round, and the trial limit is checked again after each
                    // round, so it can end a multi-round turn early.
                    long tok = ExtractTokens(resp, texts);
                    if (tok > 0) UsageTracker.AddTokens(tok);
                    UpdateUsageLabel();
                    if (TrialService.IsTrialMode() && UsageTracker.IsTrialLimitReached)
                    {
                        Append("System",
                            "You've reached today's free trial limit — 30 questions per day. " +
                            "Your allowance resets tomorrow, or subscribe at https://vendor.example to keep going right away.");
                        NotifyTrialLimit();
                        break;
                    }

                    if (calls.Count > 0)
                    {
                        // All tool results go into one user message.
                        var results = new JsonArray();
                        // Calls run one after another on the worker thread against the drawing.
                        // Their results go into one user message in the same order, each tagged
                        // with the id of its tool_use.
                        foreach (var call in calls)
                        {
                            string name = NodeStr(call, "name");
                            bool isScript = name == "run_cad_csharp";
                            // For the script tool, Stop is disabled and _scriptRunning set before
                            // dispatch; the finally below restores both even if the script throws.
                            if (isScript)
                            {
                                _scriptRunning = true;
                                SetStatus("Script is running, do not interrupt.");
                                Ui(() => _stopBtn.IsEnabled = false);
                            }
                            else SetStatus("Running tool: " + (name ?? "?"));

                            string output;
                            try
                            {
                                // A tool error becomes that call's result, so every tool_use in the
                                // history keeps its tool_result and the model sees what failed.
                                output = JsonUtil.CapToolOutput(
                                    CadApiHandler.Dispatch(_doc, name,
                                        call["input"] as JsonObject ?? new JsonObject(), _writeMode), 20);
                            }
                            catch (Exception ex)
                            {
                                output = JsonUtil.Err(ex.Message).ToJsonString();
                            }
                            finally
                            {
                                if (isScript) { _scriptRunning = false; Ui(() => _stopBtn.IsEnabled = true); }
                            }

                            results.Add(new JsonObject
                            {
                                ["type"] = "tool_result",
                                ["tool_use_id"] = NodeStr(call, "id"),
                                ["content"] = output,
                            });
                        }
                        // The user role carries the tool_result blocks, which follow the assistant
                        // message that asked for them.
                        _messages.Add(Msg("user", results));

                        // rounds counts model replies that asked for tools, not single calls.
                        // Because Ui blocks until the dialog closes, ext is set before it is read.
                        // Yes resets the counter to 0 and loops again; No ends the turn.
                        rounds++;
                        // At 50 rounds, ask whether to continue the loop another 50 rounds.
                        if (rounds >= 50)
                        {
                            bool ext = false;
                            Ui(() => ext = Confirm("Tool-call limit reached",
                                "The AI has used 50 tool calls. " +
                                "It may be stuck in a loop, or the task may simply need more steps.\n\n" +
                                "Yes = allow another 50 tool calls.\n" +
                                "No = stop here."));
                            if (ext)
                            {
                                rounds = 0;
                                Append("System",
                                    "Continuing — user allowed another 50 tool-call rounds.");
                                SetStatus($"Tool {rounds}/50...");
                                continue;
                            }
                            Append("System", "Stopped at the tool-call limit (50 rounds).");
                            break;
                        }
                        // Shows the rounds used out of the 50 allowed before the next prompt.
                        SetStatus($"Tool {rounds}/50...");
                        continue;
                    }

                    // A reply cut at max_tokens is continued only during peak hours and only on
                    // Yes; the next call sees the truncated reply already in the history. Outside
                    // peak hours the turn ends with whatever arrived.
                    if (NodeStr(resp, "stop_reason") == "max_tokens" && Config.IsPeakHourNow)
                    {
                        bool cont = false;
                        Ui(() => cont = Confirm("Peak-hour output cap reached",
                            "The reply hit the 4K output cap. The AI may have more to show.\n\nYes = continue the reply.\nNo = stop here."));
                        if (!cont)
                        {
                            Append("System", "Reply stopped at the peak-hour 4K output cap.");
                            break;
                        }
                        Append("System", "Continuing — user allowed the reply to go past the peak-hour 4K cap.");
                        continue;
                    }
                    // No tools were asked for and no continuation applies, so the reply is final.
                    break;
                }
            }
            catch (OperationCanceledException)
            {
                // user pressed Stop
            }
            catch (Exception e)
            {
                // An exception from Append is swallowed, so nothing escapes the background thread,
                // where an unhandled exception would end the process.
                try { Append("System", "Error: " + e.Message); } catch { }
            }
            finally
            {
                // Cleared so a Stop press after the turn is not refused.
                _scriptRunning = false;
                try
                {
                    // The save runs on the UI thread before the controls unlock, so the session
                    // list is current by the time the user can act again.
                    SaveHistory();
                    Ui(() => SetBusy(false));
                    SetIdleStatus();
                }
                catch { }
                UsageTracker.Report();
                // Ends the turn's hold on the token. The next OnSend creates a new one, and
                // TurnRunning keeps that send from starting before this thread exits.
                _turnCts = null;
            }
        }

        // Actual tokens from the response's usage block when the server provides it;
        // otherwise a character-based estimate (~3.5 chars/token).
        private long ExtractTokens(JsonObject resp, List<string> texts)
        {
            // A missing usage block or an unparsable total leaves total at 0, which selects the
            // estimate.
            long total = 0;
            try
            {
                if (resp["usage"] is JsonObject u)
                    long.TryParse(u["total_tokens"]?.ToString(), out total);
            }
            catch { }
            if (total > 0) return total;

            // The estimate counts the whole serialised history plus this reply, not just this
            // round. Example: 7000 plus 700 characters gives 7700 / 3.5 = 2200. It is never below
            // 1, and only an exception here returns 0.
            try
            {
                long chars = 0;
                foreach (var m in _messages) chars += (m?.ToJsonString() ?? "").Length;
                foreach (var t in texts) chars += (t?.Length ?? 0);
                return Math.Max(1L, (long)(chars / 3.5));
            }
            catch { return 0; }
        }

        /// <summary>
        /// The modal box is owned by this window and shown through Ui, so when called from the
        /// worker, the turn waits until OK is pressed. All errors are swallowed.
        /// </summary>
        private void NotifyTrialLimit()
        {
            try
            {
                Ui(() =>
                {
                    var dlg = new Window
                    {
                        Title = "Daily trial limit reached", Width = 480,
                        SizeToContent = SizeToContent.Height,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                        Owner = this, ResizeMode = ResizeMode.NoResize,
                        Background = SurfaceBr, ShowInTaskbar = false
                    };
                    var headline = new TextBlock
                    {
                        Text = "You've reached today's free trial limit.",
                        FontWeight = FontWeights.SemiBold, FontSize = 14, TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(24, 20, 24, 0)
                    };
                    var body = new TextBlock
                    {
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(24, 10, 24, 0)
                    };
                    var link = new Hyperlink(new Run("vendor.example"))
                    {
                        NavigateUri = new Uri("https://vendor.example")
                    };
                    link.RequestNavigate += (s, e) =>
                    {
                        // UseShellExecute hands the link to the system's default handler.
                        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); } catch { }
                        e.Handled = true;
                    };
                    body.Inlines.Add("Your free trial includes 30 questions per day — and you've used them all up for today.\n\nYour allowance resets tomorrow. To keep chatting without limits right away, please subscribe at ");
                    body.Inlines.Add(link);
                    body.Inlines.Add(".");
                    var ok = new Button
                    {
                        Content = "OK", Width = 88, HorizontalAlignment = HorizontalAlignment.Right,
                        Margin = new Thickness(0, 18, 24, 20), Padding = new Thickness(0, 6, 0, 6)
                    };
                    ok.Click += (s, e) => dlg.Close();
                    dlg.Content = new StackPanel
                    {
                        Children = { headline, body, ok }
                    };
                    dlg.ShowDialog();
                });
            }
            catch { }
        }

        // =====================================================================
        //  Attachments
        // =====================================================================
        private void UpdateAttachLabel()
        {
            // Touches _attachLabel directly, so it must run on the UI thread; every caller here is
            // a UI event handler.
            if (_attachments.Count > 0)
                _attachLabel.Text = $"Attachments ({_attachments.Count}): " +
                    string.Join(", ", _attachments.Select(a => a.name));
            else _attachLabel.Text = "";
        }

        /// <summary>
        /// Attachments.FileToBlock turns each chosen file into a content block. A null block is
        /// reported and skipped, and the rest wait in _attachments until the next send. Choosing
        /// the same file twice adds it twice.
        /// </summary>
        private void OnAttach(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Images|*.jpg;*.jpeg;*.png;*.gif;*.webp|" +
                         "Text files|*.csv;*.txt;*.json;*.md;*.log;*.xml;*.tsv;*.yaml;*.yml;*.ini;*.py;*.cs;*.ps1;*.bat;*.html;*.css;*.js;*.sql|" +
                         "All files|*.*",
                Multiselect = true
            };
            if (dialog.ShowDialog() != true) return;
            int added = 0;
            foreach (var p in dialog.FileNames)
            {
                var (blk, label) = Attachments.FileToBlock(p);
                if (blk == null) { Append("System", "Could not attach " + label); continue; }
                _attachments.Add((blk, label));
                added++;
            }
            if (added > 0) { UpdateAttachLabel(); SetStatus($"{added} file(s) attached. They send with your next message."); }
        }

        private void OnClearAttachments(object sender, RoutedEventArgs e)
        {
            if (_attachments.Count == 0) return;
            _attachments = new List<(JsonObject, string)>();
            UpdateAttachLabel();
            SetStatus("Attachments cleared.");
        }

        // =====================================================================
        //  License
        // =====================================================================
        private void OnLicense(object sender, RoutedEventArgs e)
        {
            // Reads and logs the license state, then shows a plain notice for FULL mode. Otherwise
            // a Yes/No/Cancel box follows: Yes asks for a key and activates it, No opens the
            // subscription page.
            try
            {
                string status = TrialService.StatusText();
                int remaining = TrialService.RemainingDays();
                string mode = TrialService.LicenseMode();
                string mid = TrialService.GetMachineIdPublic();
                AddinLog.Info("License: mode=" + (mode ?? "NULL") + " remaining=" + remaining + " status='" + (status ?? "NULL") + "' mid='" + (mid ?? "NULL") + "'");

                // Already permanently activated — nothing to ask.
                if (mode == "FULL")
                {
                    MessageBox.Show(
                        "Permanently activated.\n\nMachine ID: " + mid + "\n\n" + LicenseHelpNote,
                        "BIM-AI License", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Read the saved key to decide which message fits: a paid subscriber whose
                // subscription expired needs to renew, not activate a trial.
                string licKey = Config.Load().LicenseKey;
                // Changes only the expiry wording: a key with the checked prefix gets the renew
                // text, any other key the trial text.
                bool isPaidKey = !string.IsNullOrEmpty(licKey) && licKey.StartsWith("SELTERO-");

                // Expired / invalid — explain why, then offer to enter a key.
                string info = status + "\n\nMachine ID: " + mid;
                // The expiry line is added only when the status does not begin with the
                // valid-subscription phrase and no days remain. A null status throws here and ends
                // in the outer catch.
                if (!status.StartsWith("Subscription: valid") && remaining <= 0)
                {
                    info += isPaidKey
                        ? "\n\nYour PAID subscription has expired. Please renew to continue."
                        : "\n\nYour 15-day FREE TRIAL has expired. Subscribe to continue.";
                }
                info += "\n\nSubscribe: https://vendor.example";
                info += "\n\n" + LicenseHelpNote;
                info += "\n\n[Yes]  = Enter activation key\n[No]   = Subscribe\n[Cancel] = Close";

                var r = MessageBox.Show(info, "BIM-AI License", MessageBoxButton.YesNoCancel, MessageBoxImage.Information);
                if (r == MessageBoxResult.Yes)
                {
                    string input = AskForKey();
                    // Blank or cancelled input does nothing. Activate returns null on success and
                    // an error text otherwise; an error is reported in the transcript, the status
                    // bar and a box.
                    if (!string.IsNullOrWhiteSpace(input))
                    {
                        string err = TrialService.Activate(input);
                        if (err != null)
                        {
                            Append("System", "Activation failed: " + err);
                            SetStatus("Activation failed.");
                            MessageBox.Show("Activation failed:\n" + err, "BIM-AI License",
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                        else
                        {
                            string newStatus = TrialService.StatusText();
                            Append("System", "Activation successful! " + newStatus);
                            SetStatus(newStatus);
                            MessageBox.Show(
                                "Activation successful!\n\n" + newStatus,
                                "BIM-AI License", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                    }
                }
                else if (r == MessageBoxResult.No)
                {
                    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://vendor.example") { UseShellExecute = true }); } catch { }
                }
            }
            catch (Exception ex)
            {
                AddinLog.Error("License dialog failed: " + ex);
                try { Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowAlertDialog("License status unavailable:\n" + ex.Message); } catch { }
            }
        }

        // Prefer a native WPF dialog; fall back to AutoCAD's command line if the
        // dialog can't be shown.
        private static string AskForKey()
        {
            // Any exception on the dialog path falls back to the command-line prompt; a cancelled
            // dialog returns null without falling back.
            try
            {
                return AskForKeyDialog();
            }
            catch
            {
                return AskForKeyCommandLine();
            }
        }

        private static string AskForKeyDialog()
        {
            var dlg = new ActivationInputWindow(
                "Activate BIM-AI",
                "Enter your BIM-AI activation key (e.g. SELTERO-XXXXXXXX):");

            // Owner the dialog to AutoCAD so it stays modal and centered on the app.
            try
            {
                // The dialog is owned by the active document's window when one exists. A failure
                // to set the owner is ignored, and the dialog opens unowned.
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc != null && doc.Window != null && doc.Window.Handle != IntPtr.Zero)
                    new System.Windows.Interop.WindowInteropHelper(dlg).Owner = doc.Window.Handle;
            }
            catch { }

            if (dlg.ShowDialog() == true)
                return dlg.Value;
            return null;
        }

        private static string AskForKeyCommandLine()
        {
            try
            {
                // Returns null with no active document, with any prompt status other than OK, or
                // on any exception.
                var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
                if (ed == null) return null;
                var opts = new Autodesk.AutoCAD.EditorInput.PromptStringOptions("\nEnter your BIM-AI activation key: ");
                var res = ed.GetString(opts);
                if (res.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return null;
                return res.StringResult;
            }
            catch { return null; }
        }

        // =====================================================================
        //  Conversation persistence
        // =====================================================================
        // The session list is searched, changed and saved on the UI thread only, so the worker and
        // title threads hand that work to it.
        private void SaveHistory()
        {
            // Failures are swallowed so that, in the worker's finally, a failed save never stops
            // the busy state from being cleared.
            try
            {
                Ui(() =>
                {
                    TouchCurrent();
                    ChatSessions.Save(_sessions);
                    RefreshSessionList();
                });
            }
            catch { }
        }

        private static string NewSessionId() =>
            DateTime.Now.ToString("yyyyMMddHHmmssffffff");

        /// <summary>
        /// Returns null for an unknown or null id, which callers treat as no stored session.
        /// </summary>
        private ChatSession FindSession(string id) =>
            _sessions.FirstOrDefault(s => s.Id == id);

        // First real user message clipped to 42 characters
        private string MakeTitle(JsonArray messages)
        {
            // Takes the first user message that has text, using only its first text block when
            // content is an array, with line breaks turned into spaces. A 50-character question
            // gives its first 42 characters plus .... With no user text, as in a history of tool
            // results only, the title is New conversation.
            foreach (var n in messages)
            {
                if (n is not JsonObject m || NodeStr(m, "role") != "user") continue;
                string t = (MsgText(m) ?? "").Trim().Replace('\n', ' ').Replace('\r', ' ');
                if (!string.IsNullOrEmpty(t))
                    return t.Length > 42 ? t.Substring(0, 42) + "..." : t;
            }
            return "New conversation";
        }

        // Keep the open conversation current in the session list (no disk write)
        private void TouchCurrent()
        {
            // An empty history is skipped, so an untouched new chat never appears in the list.
            // Otherwise an id is assigned on first use and a session is inserted at the top if
            // needed. The session's Messages then points at the live _messages array, so later
            // appends change the stored session too.
            if (_messages.Count == 0) return;
            if (string.IsNullOrEmpty(_currentId)) _currentId = NewSessionId();
            var s = FindSession(_currentId);
            if (s == null)
            {
                s = new ChatSession { Id = _currentId, Title = MakeTitle(_messages) + _pendingTitleSuffix };
                _sessions.Insert(0, s);
            }
            else if (string.IsNullOrEmpty(s.Title))
                s.Title = MakeTitle(_messages) + _pendingTitleSuffix;
            s.Saved = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            s.Model = _cfg.Model;
            s.Messages = _messages;
        }

        // Write the open conversation to disk, then ask the model for a real
        // title off-thread so this never blocks the UI.
        private void FinalizeCurrent()
        {
            // _messages and _currentId are replaced by callers right after this returns, so the id
            // and a deep copy are captured for the title thread first.
            if (_messages.Count == 0) return;
            TouchCurrent();
            try { ChatSessions.Save(_sessions); } catch { }
            string sid = _currentId;
            var snapshot = (JsonArray)_messages.DeepClone();
            // The title thread may finish after the user has moved on, so TitleWorker looks the
            // session up again by id.
            new System.Threading.Thread(() => TitleWorker(sid, snapshot)) { IsBackground = true }.Start();
        }

        /// <summary>
        /// A failure or an empty reply leaves the existing title. On success the change is applied
        /// on the UI thread and saved; a session deleted in the meantime is skipped.
        /// </summary>
        private void TitleWorker(string sid, JsonArray messages)
        {
            string title;
            try { title = RequestTitle(messages); }
            catch { title = null; }
            if (string.IsNullOrEmpty(title)) return;
            Ui(() =>
            {
                var s = FindSession(sid);
                if (s == null) return;   // deleted meanwhile
                s.Title = title + SuffixFrom(s.Title);
                try { ChatSessions.Save(_sessions); } catch { }
                RefreshSessionList();
            });
        }

        // keep a "<base> (n)" suffix across a retitle
        private static string SuffixFrom(string title)
        {
            // Example: old title Dimension fix (3) with new title Layer audit gives Layer audit
            // (3); a title without a suffix gives an empty string.
            int? k = ContextAdvisor.NumSuffix(title);
            return k.HasValue ? " (" + k.Value + ")" : "";
        }

        // Ask the model for a 3-6 word chat title. Returns null when nothing usable
        // comes back.
        private string RequestTitle(JsonArray messages)
        {
            // Sends at most 14 messages that have text, each cut to 400 characters and labelled
            // User or Assistant. Messages without text are skipped and do not count toward the 14.
            if (!_cfg.HasAuth) return null;
            var lines = new List<string>();
            foreach (var n in messages)
            {
                if (lines.Count >= 14) break;
                if (n is not JsonObject m) continue;
                string t = MsgText(m);
                if (string.IsNullOrEmpty(t)) continue;
                string role = NodeStr(m, "role") == "user" ? "User" : "Assistant";
                lines.Add(role + ": " + (t.Length > 400 ? t.Substring(0, 400) : t));
            }
            if (lines.Count == 0) return null;
            string prompt = "Give a concise 3 to 6 word title summarizing this AutoCAD assistant chat. "
                + "Reply with only the title, no quotes, no trailing punctuation.\n\n"
                + string.Join("\n", lines);
            var raw = _client.SimpleText(prompt, 32);
            if (string.IsNullOrWhiteSpace(raw)) return null;
            // The reply is trimmed, stripped of surrounding quotes, flattened to one line and cut
            // to 60 characters; a blank result gives null.
            string title = raw.Trim().Trim('"').Trim().Replace("\n", " ");
            if (title.Length > 60) title = title.Substring(0, 60);
            return string.IsNullOrEmpty(title) ? null : title;
        }

        private void RefreshSessionList()
        {
            // Returns before BuildUI has created the list. Shows the first 10 sessions unless More
            // was chosen, plus a trailing More item tagged __more__; 13 sessions show 10 and More
            // (3 more).... The finally clears _suppressSelect even if building an item throws.
            if (_sessionList == null) return;
            _suppressSelect = true;
            try
            {
                _sessionList.Items.Clear();
                int total = _sessions.Count;
                int limit = _showAllSessions ? total : SessionListLimit;
                for (int i = 0; i < total && i < limit; i++)
                    _sessionList.Items.Add(MakeSessionItem(_sessions[i]));
                if (!_showAllSessions && total > SessionListLimit)
                    _sessionList.Items.Add(new ListBoxItem
                    {
                        Content = $"More ({total - SessionListLimit} more)...",
                        Tag = "__more__"
                    });
            }
            finally { _suppressSelect = false; }
        }

        // Each entry: title, token count + date, and an x button that deletes it
        private ListBoxItem MakeSessionItem(ChatSession s)
        {
            // The item and its delete button both carry the session id in Tag: the item's is read
            // by OnSelectSession, the button's by OnDeleteSession.
            var item = new ListBoxItem { Tag = s.Id, Padding = new Thickness(6, 4, 6, 4) };
            var panel = new StackPanel();

            var titleRow = new DockPanel { LastChildFill = true };
            var del = new Button
            {
                Content = "✕", Tag = s.Id, Width = 16, Height = 16,
                Padding = new Thickness(0), Margin = new Thickness(6, 0, 0, 0),
                FontSize = 9, Foreground = BrC(TextMuted),
                Background = BrC(Transparent), BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = "Delete conversation"
            };
            del.Click += OnDeleteSession;
            DockPanel.SetDock(del, Dock.Right);
            titleRow.Children.Add(del);

            titleRow.Children.Add(new TextBlock
            {
                Text = string.IsNullOrEmpty(s.Title) ? "(untitled)" : s.Title,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 12,
            });
            panel.Children.Add(titleRow);

            panel.Children.Add(new TextBlock
            {
                Text = s.TokenDisplay + " tokens · " + s.Saved,
                FontSize = 10, Foreground = BrC(TextMuted),
                Margin = new Thickness(0, 1, 0, 0)
            });
            item.Content = panel;
            if (s.Id == _currentId) item.IsSelected = true;
            return item;
        }

        /// <summary>
        /// Deleting the open conversation is refused while a turn runs. After confirmation, the
        /// session is removed and the store saved. If it was the open one, all per-chat state is
        /// reset as for a new chat, with no finalize, since the session no longer exists.
        /// </summary>
        private void OnDeleteSession(object sender, RoutedEventArgs e)
        {
            string sid = (sender as Button)?.Tag as string;
            if (string.IsNullOrEmpty(sid)) return;
            // A disabled Send button means a turn is running. The open conversation cannot be
            // deleted until it ends, because the worker still writes to it, also after Stop.
            if (sid == _currentId && (!_sendBtn.IsEnabled || TurnRunning))
            {
                SetStatus("Please wait for the current turn to finish before deleting.");
                return;
            }
            var s = FindSession(sid);
            string label = s != null && !string.IsNullOrEmpty(s.Title) ? s.Title : "(untitled)";
            if (!Confirm("Delete conversation",
                $"Delete conversation \"{label}\"?\nThis cannot be undone."))
                return;
            _sessions.RemoveAll(x => x.Id == sid);
            try { ChatSessions.Save(_sessions); } catch { }
            if (sid == _currentId)
            {
                _messages = new JsonArray();
                _notes.Clear();
                _attachments = new List<(JsonObject, string)>();
                _currentId = null;
                _pendingTitleSuffix = null;
                UpdateAttachLabel();
                SetTranscriptText(_doc != null
                    ? $"System: Conversation deleted. New chat started. Ask me about \"{_doc.Name}\".\n"
                    : "System: Conversation deleted.\n");
            }
            SetStatus("Conversation deleted.");
            RefreshSessionList();
        }

        /// <summary>
        /// Picking More expands the list without opening anything, and re-picking the open chat is
        /// ignored. Otherwise the current chat is finalized first. The picked session's Messages
        /// array itself becomes _messages, so later turns extend it directly.
        /// </summary>
        private void OnSelectSession(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressSelect) return;
            var item = _sessionList.SelectedItem as ListBoxItem;
            if (item == null) return;
            string sid = item.Tag as string;
            if (sid == "__more__")
            {
                _showAllSessions = true;
                RefreshSessionList();
                return;
            }
            if (string.IsNullOrEmpty(sid) || sid == _currentId) return;
            // Switching is blocked during a turn, and after Stop until its worker ends. The rebuild
            // below selects the open conversation again.
            if (!_sendBtn.IsEnabled || TurnRunning)
            {
                SetStatus("Please wait for the current turn to finish before switching.");
                // The rebuild puts the selection back on the open conversation.
                RefreshSessionList();
                return;
            }
            // Save the current one first, then open the picked one
            FinalizeCurrent();
            var s = FindSession(sid);
            if (s == null) return;
            // A session loaded without messages gets an empty array.
            _messages = s.Messages ?? new JsonArray();
            _currentId = sid;
            _pendingTitleSuffix = null;
            _attachments = new List<(JsonObject, string)>();
            UpdateAttachLabel();
            // The reopened transcript is plain text from RenderTranscript, so tables and option
            // buttons from the original replies are not rebuilt.
            SetTranscriptText($"System: Opened \"{(string.IsNullOrEmpty(s.Title) ? "(untitled)" : s.Title)}\" (saved {s.Saved ?? "?"}).\n\n" + RenderTranscript());
            _transcript.ScrollToEnd();
            SetStatus("Switched conversation.");
            RefreshSessionList();
        }

        /// <summary>
        /// Saves the open chat and clears all per-chat state with _currentId left null. No session
        /// exists for the new chat until TouchCurrent sees its first message.
        /// </summary>
        private void OnNewChat(object sender, RoutedEventArgs e)
        {
            // The worker of a running turn would write its reply into the new chat.
            if (TurnRunning)
            {
                SetStatus("Please wait for the current turn to finish before starting a new chat.");
                return;
            }
            FinalizeCurrent();
            _messages = new JsonArray();
            _notes.Clear();
            _attachments = new List<(JsonObject, string)>();
            _currentId = null;
            _pendingTitleSuffix = null;
            UpdateAttachLabel();
            SetTranscriptText(_doc != null
                ? $"System: New chat started. Ask me about \"{_doc.Name}\".\n"
                : "System: New chat started.\n");
            SetIdleStatus();
            RefreshSessionList();
        }

        // =====================================================================
        //  Log send — saves to temp, tells user
        // =====================================================================
        private void OnSendLog(object sender, RoutedEventArgs e)
        {
            // Writes BuildLog's text to a timestamped file in the temp folder and reports the path
            // in the transcript. An empty history writes nothing. This code does not send the file
            // anywhere.
            if (_messages.Count == 0)
            {
                Append("System", "Nothing to send yet.");
                return;
            }
            string log = BuildLog();
            string path;
            try
            {
                path = Path.Combine(Path.GetTempPath(),
                    "bimai_cad_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt");
                File.WriteAllText(path, log);
            }
            catch (Exception ex)
            {
                Append("System", "Could not write log file: " + ex.Message);
                return;
            }
            Append("System",
                "Log saved to: " + path + "\n" +
                "Please send this file to " + DeveloperEmail + " for support.");
            SetStatus("Log saved.");
        }

        /// <summary>
        /// The Endpoint line holds the configured model name. Roles map to You for user and AI
        /// assistance for anything else; tool results, which carry the user role, appear on their
        /// own Tool result lines. System notes follow the messages.
        /// </summary>
        private string BuildLog()
        {
            var lines = new List<string>
            {
                "BIM-AI CAD Chat Log",
                "Drawing: " + (_doc != null ? _doc.Name : "<none>"),
                "Endpoint: " + _cfg.Model,
                "Exported: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                new string('=', 60), ""
            };
            foreach (var node in _messages)
            {
                if (!(node is JsonObject m)) continue;
                string role = NodeStr(m, "role") == "user" ? "You" : "AI assistance";
                var content = m["content"];
                if (content is JsonValue)
                    lines.Add(role + ": " + content.GetValue<string>());
                else if (content is JsonArray arr)
                {
                    foreach (var item in arr.OfType<JsonObject>())
                    {
                        switch (NodeStr(item, "type"))
                        {
                            case "text": lines.Add(role + ": " + NodeStr(item, "text")); break;
                            case "tool_use": lines.Add($"Tool call: {NodeStr(item, "name")}"); break;
                            case "tool_result":
                                lines.Add("Tool result: " + (item["content"]?.ToString()));
                                break;
                        }
                    }
                }
                lines.Add("");
            }
            if (_notes.Count > 0)
            {
                lines.Add(new string('=', 60));
                lines.Add("System / diagnostic notes");
                lines.AddRange(_notes);
                lines.Add("");
            }
            return string.Join("\n", lines);
        }

        // =====================================================================
        //  JsonNode/message helpers
        // =====================================================================
        private string RenderTranscript()
        {
            // Plain-text replay of _messages for a reopened chat: text blocks and tool names
            // appear, tool results do not, and entries are separated by blank lines.
            var lines = new List<string>();
            foreach (var node in _messages)
            {
                if (!(node is JsonObject m)) continue;
                string role = NodeStr(m, "role") == "user" ? "You" : "AI assistance";
                var content = m["content"];
                if (content is JsonValue)
                    lines.Add($"{role}: {content.GetValue<string>()}");
                else if (content is JsonArray arr)
                {
                    foreach (var b in arr.OfType<JsonObject>())
                    {
                        switch (NodeStr(b, "type"))
                        {
                            case "text":
                                string t = NodeStr(b, "text");
                                if (!string.IsNullOrEmpty(t)) lines.Add($"{role}: {t}");
                                break;
                            case "tool_use":
                                lines.Add($"AI assistance: [tool: {NodeStr(b, "name")}]");
                                break;
                        }
                    }
                }
            }
            return string.Join("\n\n", lines) + "\n";
        }

        /// <summary>
        /// Returns a string content whole, or only the first text block of an array; with neither
        /// it returns an empty string.
        /// </summary>
        private static string MsgText(JsonObject msg)
        {
            var c = msg["content"];
            if (c is JsonValue) return c.GetValue<string>();
            if (c is JsonArray arr)
                foreach (var b in arr.OfType<JsonObject>())
                    if (NodeStr(b, "type") == "text") return NodeStr(b, "text");
            return "";
        }
        private static JsonObject Msg(string role, JsonNode content) =>
            new JsonObject { ["role"] = role, ["content"] = content };
        /// <summary>
        /// Wraps one string as the single-element block array used for assistant placeholders and
        /// the summary message.
        /// </summary>
        private static JsonArray TextBlocks(string text) =>
            new JsonArray { new JsonObject { ["type"] = "text", ["text"] = text } };
        /// <summary>
        /// Returns null for a null object, a missing key, a non-value node such as an array, or a
        /// non-string value, so callers can compare the result with a literal directly.
        /// </summary>
        private static string NodeStr(JsonObject o, string key)
        {
            if (o != null && o.TryGetPropertyValue(key, out var n) &&
                n is JsonValue v)
            {
                try { return v.GetValue<string>(); } catch { return null; }
            }
            return null;
        }

        /// <summary>
        /// Any failure to show the box counts as No, so advisor and limit prompts then keep the
        /// chat or stop.
        /// </summary>
        private static bool Confirm(string title, string message)
        {
            try
            {
                return MessageBox.Show(message, title, MessageBoxButton.YesNo,
                    MessageBoxImage.Question) == MessageBoxResult.Yes;
            }
            catch { return false; }
        }

        /// <summary>
        /// Result of AdvisorCheck: keep the chat, start an empty one, or start one seeded with a
        /// summary of the old chat.
        /// </summary>
        private enum AdvisorDecision
        {
            KeepChat = 0,
            NewChat = 1,
            SplitWithCompact = 2,
        }
    }
}
