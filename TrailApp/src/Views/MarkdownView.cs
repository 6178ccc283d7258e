using System;
using System.Linq;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using Markdig.Syntax;

namespace TrailApp.Views;

/// <summary>
/// A note's markdown, shown block by block: headings, paragraphs, list items and code. A
/// [[wikilink]] in the text is a link; a click on it tells <see cref="WikilinkClicked"/> what it
/// names, and the shell opens it.
/// </summary>
public class MarkdownView : UserControl
{
    public static readonly StyledProperty<string?> MarkdownProperty =
        AvaloniaProperty.Register<MarkdownView, string?>(nameof(Markdown));

    /// <summary>The markdown shown.</summary>
    public string? Markdown
    {
        get => GetValue(MarkdownProperty);
        set => SetValue(MarkdownProperty, value);
    }

    /// <summary>A wikilink was clicked, in any markdown view: its target, as written.</summary>
    public static event Action<string>? WikilinkClicked;

    static readonly Regex Wikilink = new(@"\[\[([^\]]+)\]\]");

    static MarkdownView()
    {
        MarkdownProperty.Changed.AddClassHandler<MarkdownView>((view, _) => view.Show());
    }

    void Show()
    {
        var text = Markdown ?? "";
        var panel = new StackPanel { Spacing = 6 };
        foreach (var block in Markdig.Markdown.Parse(text).Descendants().OfType<LeafBlock>())
        {
            var source = text.Substring(block.Span.Start, block.Span.Length);
            var shown = new TextBlock { TextWrapping = TextWrapping.Wrap };
            switch (block)
            {
                case HeadingBlock heading:
                    source = source.TrimStart('#', ' ');
                    shown.FontWeight = FontWeight.SemiBold;
                    shown.FontSize = heading.Level <= 1 ? 20 : heading.Level == 2 ? 17 : 15;
                    break;
                case CodeBlock:
                    shown.Classes.Add("EditorTextFont");
                    shown.Text = block.Lines.ToString();
                    panel.Children.Add(shown);
                    continue;
            }
            if (block.Parent is ListItemBlock)
                shown.Inlines!.Add(new Run("• "));
            Fill(shown, source);
            panel.Children.Add(shown);
        }
        Content = panel;
    }

    /// <summary>Plain runs with a link button for each wikilink.</summary>
    static void Fill(TextBlock shown, string source)
    {
        var at = 0;
        foreach (Match link in Wikilink.Matches(source))
        {
            if (link.Index > at) shown.Inlines!.Add(new Run(source[at..link.Index]));
            var target = link.Groups[1].Value;
            var button = new Button { Content = target.Split('|').Last(), Padding = new Thickness(2, 0) };
            button.Classes.Add("link");
            button.Click += (_, _) => WikilinkClicked?.Invoke(target.Split('|')[0]);
            shown.Inlines!.Add(new InlineUIContainer(button));
            at = link.Index + link.Length;
        }
        if (at < source.Length) shown.Inlines!.Add(new Run(source[at..]));
    }
}
