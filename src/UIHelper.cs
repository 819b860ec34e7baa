/*
 * Provides shared WPF helpers: font and label constants, a screen scale factor, and a way to
 * center a dialog over a host window and make the host its owner. It also gives status text for
 * sign-in states and a small Markdown-to-FlowDocument converter. The converter first swaps
 * backslash-escaped characters for numbered placeholders. It then repeatedly takes the earliest
 * match among eight patterns from the current position, builds the matching inline and recurses
 * into its inner text. Placeholders are turned back into their literal characters whenever text is
 * emitted, using one map shared by every recursive call.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using DefinitionLibrary.Shared;
using System.Windows.Forms;

namespace DefinitionLibrary.UI
{
  public static class UIHelper
  {
    public static readonly string FontFamily = "Segoe UI";
    public static readonly float FontSizeMain = 9f;
    public static string contextTypeMicrosoftGraph = "SharePoint or OneDrive";
    public static string contextTypeGitHub = "GitHub";
    public static string contextTypeFileSystem = "File System (local or network)";
    public static bool isComparingForCanvasPaint = false;
    /// <summary>
    /// This is the ratio of the WinForms primary screen width to the WPF primary screen width, used
    /// to turn host coordinates into WPF units; for example, 2880 over 1920 gives 1.5.
    /// </summary>
    public static Func<float> ScreenScaleFactor = () => (float)(Screen.PrimaryScreen.Bounds.Width / SystemParameters.PrimaryScreenWidth);

    /// <summary>
    /// Held in an assignable field. It divides the host rectangle by the scale factor, centers the
    /// window in it and sets the host handle as owner. Any exception is logged with the host
    /// rectangle instead of being thrown.
    /// </summary>
    public static Action<System.Windows.Window, IntPtr, double, double, double, double, IFileLogger> Position
      = (System.Windows.Window window, IntPtr rhinoAppMainWindowHandle, double ghWindowLeft, double ghWindowTop, double ghWindowWidth, double ghWindowHeight,IFileLogger logger) =>
      {
        try
        {
          var scale = ScreenScaleFactor();
          // A window that sizes its height to its content is centered by its MaxHeight instead of
          // its Height.
          var height = (window.SizeToContent == System.Windows.SizeToContent.Height || window.SizeToContent == System.Windows.SizeToContent.WidthAndHeight) ? window.MaxHeight : window.Height;
          // Host left 300 and width 1200 at scale 1.5, with a window 400 wide, give 200 + (800 -
          // 400) / 2 = 400.
          window.Left = ghWindowLeft / scale + (ghWindowWidth / scale - window.Width) / 2;
          window.Top = ghWindowTop / scale + (ghWindowHeight / scale - height) / 2;
          // The 18 is added after Top is set, so centering uses the height before the increase.
          window.Height += 18;
          var interopHelper = new System.Windows.Interop.WindowInteropHelper(window);
          // The owner is set through the interop helper because the host is known only by its
          // window handle.
          interopHelper.Owner = rhinoAppMainWindowHandle;
        }
        catch (Exception ex)
        {
          if (logger != null)
            logger.Log("Error positioning window", ex, "ghWindowLeft", ghWindowLeft, "ghWindowTop", ghWindowTop, "ghWindowWidth", ghWindowWidth, "ghWindowHeight", ghWindowHeight);
        }

      };

    public static FlowDocument CreateFlowDocumentWithMarkdown(string text)
    {
      // The document holds one paragraph with no page padding, set in 12-point text in the shared
      // font family.
      var fd = new FlowDocument { PagePadding = new Thickness(0) };
      var paragraph = new Paragraph { FontFamily = new FontFamily(FontFamily), FontSize = 12, Margin = new Thickness(0), Padding = new Thickness(0), TextAlignment = TextAlignment.Left };
      ParseAndAddInlines(paragraph, text);
      fd.Blocks.Add(paragraph);
      return fd;
    }

    public static void ParseAndAddInlines(Paragraph paragraph, string rawText)
    {
      // Escaping runs once, before any parsing, so the placeholder map covers the whole text and
      // is passed to every recursive call.
      var text = EscapeMarkdownSpecialChars(rawText, out var placeholders);
      ParseAndAddInlines(paragraph.Inlines, text, placeholders);
    }

    private static void ParseAndAddInlines(InlineCollection inlines, string textWithPlaceholders, Dictionary<string, string> placeholders)
    {
      // Headers and list items are anchored to line starts. Their text stops before a newline but
      // can end in a carriage return, which is why their text is trimmed of it below.
      var headerRegex = new Regex(@"^(?<level>#{1,6}) (?<text>.+)", RegexOptions.Multiline);
      var listItemRegex = new Regex(@"^(\*|\+|\-) (?<text>.+)", RegexOptions.Multiline);
      var linkRegex = new Regex(@"\[(?<text>[^\]]+)\]\((?<url>http[s]?://[^\)]+)\)");
      var boldRegex = new Regex(@"\*\*(?<text>[^\*]+)\*\*|__(?<text>[^_]+)__");
      var italicRegex = new Regex(@"\*(?<text>[^\*]+)\*|_(?<text>[^_]+)_");
      var subscriptRegex = new Regex(@"<sub>(?<text>.*?)</sub>", RegexOptions.Singleline);
      // A bare URL runs to the next whitespace, so trailing punctuation becomes part of it; text
      // that is then no URI, such as "https://example.com)", is shown as plain text.
      var urlRegex = new Regex(@"http[s]?://[^\s]+");
      var lineBreakRegex = new Regex(@"\r\n|\n");

      var currentIndex = 0;
      while (currentIndex < textWithPlaceholders.Length)
      {
        var matches = new[]
                          {
                              headerRegex.Match(textWithPlaceholders, currentIndex),
                              listItemRegex.Match(textWithPlaceholders, currentIndex),
                              linkRegex.Match(textWithPlaceholders, currentIndex),
                              boldRegex.Match(textWithPlaceholders, currentIndex),
                              italicRegex.Match(textWithPlaceholders, currentIndex),
                              subscriptRegex.Match(textWithPlaceholders, currentIndex),
                              urlRegex.Match(textWithPlaceholders, currentIndex),
                              lineBreakRegex.Match(textWithPlaceholders, currentIndex)
                          };
        var firstMatch = FindFirstMatch(matches);

        if (firstMatch == null || !firstMatch.Success)
        {
          // No pattern matches in the rest of the text, so it becomes one plain run with its
          // escapes restored.
          var remainingText = textWithPlaceholders.Substring(currentIndex);
          inlines.Add(new Run(RestoreEscapedPlaceholders(remainingText,placeholders)));
          break;
        }

        // Add text before the match
        if (firstMatch.Index > currentIndex)
        {
          var textBeforeMatch = textWithPlaceholders.Substring(currentIndex, firstMatch.Index - currentIndex);
          inlines.Add(new Run(RestoreEscapedPlaceholders(textBeforeMatch, placeholders)));
        }

        // Process the first match
        if (firstMatch == matches[0])
        {
          // Header
          var level = firstMatch.Groups["level"].Value.Length;
          var headerText = firstMatch.Groups["text"].Value.TrimEnd('\r');
          // Header size falls by 2 per level: # gives 22 and ###### gives 12.
          var header = new Span { FontWeight = FontWeights.Bold, FontSize = 24 - (level * 2) };
          ParseAndAddInlines(header.Inlines, headerText, placeholders);
          inlines.Add(header);
        }
        else if (firstMatch == matches[1])
        {
          // List item
          var textIndex = firstMatch.Groups["text"].Index;
          var textLength = firstMatch.Groups["text"].Length;
          var listItemText = textWithPlaceholders.Substring(textIndex, textLength).TrimEnd('\r');
          // The bullet and the item text go into the same collection as the surrounding text, not
          // a nested span. The newline after the item is left for the line-break pattern on the
          // next pass.
          inlines.Add(new Run("• ") { FontWeight = FontWeights.Normal });
          ParseAndAddInlines(inlines, listItemText, placeholders);
        }
        else if (firstMatch == matches[2])
        {
          // Hyperlink
          var url = firstMatch.Groups["url"].Value.TrimEnd('\r');
          var linkText = firstMatch.Groups["text"].Value.TrimEnd('\r');
          // Placeholders are restored before the URI check, so escaped characters in the address
          // are tested as their literal characters.
          url = RestoreEscapedPlaceholders(url, placeholders);
          // The regex requires an http or https prefix, but other malformed text is no URI: its
          // link text is then shown without a link.
          if (!Uri.TryCreate(url, UriKind.Absolute, out var linkUri))
          {
            ParseAndAddInlines(inlines, linkText, placeholders);
          }
          else
          {
            var hyperlink = new Hyperlink { NavigateUri = linkUri };
            ParseAndAddInlines(hyperlink.Inlines, linkText, placeholders);
            hyperlink.RequestNavigate += Hyperlink_RequestNavigate;
            inlines.Add(hyperlink);
          }
        }
        else if (firstMatch == matches[6])
        {
          // URL
          var url = firstMatch.Value.TrimEnd('\r');
          url = RestoreEscapedPlaceholders(url, placeholders);
          if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
          {
            inlines.Add(new Run(url));
          }
          else
          {
            var hyperlink = new Hyperlink(new Run(url)) { NavigateUri = uri };
            hyperlink.RequestNavigate += Hyperlink_RequestNavigate;
            inlines.Add(hyperlink);
          }
        }
        else if (firstMatch == matches[3])
        {
          // Bold
          var boldText = firstMatch.Groups["text"].Value.TrimEnd('\r');
          var bold = new Bold();
          // Inner text is parsed again, so **a _b_** gives bold text with an italic b.
          ParseAndAddInlines(bold.Inlines, boldText, placeholders);
          inlines.Add(bold);
        }
        else if (firstMatch == matches[4])
        {
          // Italic
          var italicText = firstMatch.Groups["text"].Value.TrimEnd('\r');
          var italic = new Italic();
          ParseAndAddInlines(italic.Inlines, italicText, placeholders);
          inlines.Add(italic);
        }
        else if (firstMatch == matches[5])
        {
          // Subscript
          var subscriptText = firstMatch.Groups["text"].Value.TrimEnd('\r');
          var span = new Span { BaselineAlignment = BaselineAlignment.Subscript };
          ParseAndAddInlines(span.Inlines, subscriptText, placeholders);
          inlines.Add(span);
        }
        else if (firstMatch == matches[7])
        {
          // Line break
          inlines.Add(new LineBreak());
        }

        // Every pattern needs at least one character, so moving past the match always advances the
        // loop.
        currentIndex = firstMatch.Index + firstMatch.Length;
      }
    }

    private static string EscapeMarkdownSpecialChars(string text, out Dictionary<string, string> placeholders)
    {
      placeholders = new Dictionary<string, string>();
      var stringBuilder = new StringBuilder();
      var placeholderCount = 0;
      for (int i = 0; i < text.Length; i++)
      {
        // The pair test needs two characters after the backslash; when they are missing, the
        // single-character test below still applies.
        if (text[i] == '\\' && i + 2 < text.Length)
        {
          if (text[i + 1] == '*' && text[i + 2] == '*')
          {
            var placeholder = $"\u0001{placeholderCount}\u0002";
            placeholders[placeholder] = "**";
            stringBuilder.Append(placeholder);
            placeholderCount++;
            i += 2; // Skip the escaped characters
            continue;
          }
          else if (text[i + 1] == '_' && text[i + 2] == '_')
          {
            var placeholder = $"\u0001{placeholderCount}\u0002";
            placeholders[placeholder] = "__";
            stringBuilder.Append(placeholder);
            placeholderCount++;
            i += 2; // Skip the escaped characters
            continue;
          }
        }
        if (text[i] == '\\' && i + 1 < text.Length)
        {
          var nextChar = text[i + 1];
          if ("*_[]()#`>\\!".Contains(nextChar.ToString()))
          {
            var placeholder = $"\u0001{placeholderCount}\u0002";
            placeholders[placeholder] = nextChar.ToString();
            stringBuilder.Append(placeholder);
            placeholderCount++;
            i++; // Skip the escaped character
            continue;
          }
        }
        stringBuilder.Append(text[i]);
      }
      return stringBuilder.ToString();
    }

    private static string RestoreEscapedPlaceholders(string input, Dictionary<string, string> placeholders)
    {
      foreach (var placeholder in placeholders)
      {
        input = input.Replace(placeholder.Key, placeholder.Value);
      }
      return input;
    }


    private static Match FindFirstMatch(Match[] matches)
    {
      // Stays null when no pattern succeeded.
      Match firstMatch = null;
      foreach (var match in matches)
      {
        if (match.Success)
        {
          if (firstMatch == null || match.Index < firstMatch.Index)
          {
            firstMatch = match;
          }
        }
      }
      return firstMatch;
    }

    private static void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
      // Opens the clicked address through the shell and marks the navigation handled.
      System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri));
      e.Handled = true;
    }

    public static string AuthenticationStatusText(AuthState state, string login)
    {
      // States not listed here fall back to the enum name, and a null login shows as (unknown).
      return state == AuthState.Authenticated ? $"Authenticated as {login ?? "(unknown)"}" :
        state == AuthState.NeedsInteractiveAuthentication ? "Needs interactive authentication" :
        state == AuthState.AuthenticationInProgress ? "Authentication in progress" :
        state == AuthState.Unauthenticated ? "Not authenticated" :
        state.ToString();
    }
  }
}
