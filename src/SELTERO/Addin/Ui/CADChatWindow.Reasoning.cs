using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace SELTERO.Addin.Ui
{
    public partial class CADChatWindow
    {
        // The model's reasoning, collapsed under its own header, in the muted colour.
        private static Block MakeReasoningBlock(string reasoning)
        {
            var expander = new Expander
            {
                Header = "Model's reasoning",
                IsExpanded = false,
                Foreground = BrC(TextMuted),
                Content = new TextBlock
                {
                    Text = reasoning,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = BrC(TextMuted),
                    FontSize = 12,
                    Margin = new Thickness(16, 2, 0, 2),
                },
            };
            return new BlockUIContainer(expander) { Margin = new Thickness(0, 0, 0, 4) };
        }
    }
}
