/*
 * Parses the HTML with HtmlAgilityPack and walks the node tree recursively, turning text into Runs
 * inside TextBlocks that are added to the target panel in document order. A block element ends the
 * current TextBlock, so its content starts a new one. Bold, italic and underline tags nest spans.
 * Any other tag passes its children through unchanged. A TextBlock is created only when content
 * arrives, so an empty p or div adds nothing to the panel.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using HtmlAgilityPack;

namespace solbetix.Util;

/// <summary>
/// Stellt einfaches HTML (Überschriften, Absätze, Listen, Tabellenzeilen, fett/kursiv/unterstrichen,
/// Zeilenumbrüche) als WPF-Textblöcke dar: jeder Block wird ein TextBlock im Ziel-Panel.
/// </summary>
public static class HtmlToXaml
{
    /// <summary>
    /// Only these tags end the current TextBlock; an unlisted tag such as span or a is transparent.
    /// </summary>
    private static readonly HashSet<string> Blöcke = new()
    {
        "p", "div", "h1", "h2", "h3", "h4", "h5", "h6", "ul", "ol", "li", "table", "tr", "blockquote", "pre",
    };

    public static void AddHtmlContentToControl(Panel target, string html)
    {
        var doc = new HtmlDocument();
        doc.LoadHtml(html ?? string.Empty);
        new Aufbau(target).Knoten(doc.DocumentNode, null);
    }

    private sealed class Aufbau
    {
        private readonly Panel ziel;
        /// <summary>
        /// The TextBlock that receives text outside any span; null means the next content opens a
        /// new one.
        /// </summary>
        private TextBlock absatz;

        public Aufbau(Panel ziel)
        {
            this.ziel = ziel;
        }

        /// <summary>
        /// Inside markup the span collects content; otherwise a wrapping TextBlock with a 6-point
        /// bottom margin is created on demand.
        /// </summary>
        private InlineCollection Inlines(Span span)
        {
            if (span != null) return span.Inlines;
            if (absatz == null)
            {
                absatz = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
                ziel.Children.Add(absatz);
            }
            return absatz.Inlines;
        }

        public void Knoten(HtmlNode knoten, Span span)
        {
            if (knoten is HtmlCommentNode) return;
            if (knoten is HtmlTextNode textKnoten)
            {
                // Entities are decoded first, then whitespace runs collapse like in HTML, e.g. "a
                // \n  b" becomes "a b".
                var text = Regex.Replace(HtmlEntity.DeEntitize(textKnoten.Text), @"\s+", " ");
                // Leerraum zwischen Blöcken erzeugt keinen eigenen Absatz.
                if (span == null && absatz == null) text = text.TrimStart();
                if (text.Length > 0) Inlines(span).Add(new Run(text));
                return;
            }

            var name = knoten.Name.ToLowerInvariant();
            switch (name)
            {
                case "script" or "style":
                    return;
                case "br":
                    Inlines(span).Add(new LineBreak());
                    return;
                case "b" or "strong" or "i" or "em" or "u":
                    // Only "u" reaches the default arm here.
                    Span auszeichnung = name switch { "b" or "strong" => new Bold(), "i" or "em" => new Italic(), _ => new Underline() };
                    Inlines(span).Add(auszeichnung);
                    foreach (var kind in knoten.ChildNodes) Knoten(kind, auszeichnung);
                    return;
            }

            if (!Blöcke.Contains(name))
            {
                foreach (var kind in knoten.ChildNodes) Knoten(kind, span);
                return;
            }

            // Whatever came before this block stays in its own TextBlock.
            absatz = null;
            // Calling Inlines forces a TextBlock even for an empty heading, so its font can be
            // set: h1 gets size 16, h2 to h6 get 14.
            if (name.Length == 2 && name[0] == 'h' && char.IsDigit(name[1]))
            {
                Inlines(null);
                absatz.FontWeight = FontWeights.Bold;
                absatz.FontSize = name == "h1" ? 16 : 14;
            }
            else if (name == "li")
            {
                Inlines(null).Add(new Run("• "));
            }
            else if (name == "tr")
            {
                // Cells get a null span, and each td or th appends a tab after its content, so
                // "<td>a</td><td>b</td>" becomes one TextBlock "a\tb\t"; whitespace text between
                // cells adds no tab.
                foreach (var zelle in knoten.ChildNodes)
                {
                    foreach (var kind in zelle.ChildNodes) Knoten(kind, null);
                    if (zelle.Name is "td" or "th") Inlines(null).Add(new Run("\t"));
                }
                absatz = null;
                return;
            }

            // Closing again after the children keeps following text out of this block's TextBlock.
            foreach (var kind in knoten.ChildNodes) Knoten(kind, null);
            absatz = null;
        }
    }
}
