using System.Net;
using System.Text.RegularExpressions;
using RenteMex.Vault;

namespace RenteMex.Linux;

/// <summary>Plain text out of the small HTML bodies mail and drafts carry.</summary>
public static class HtmlText
{
    static readonly Regex Br = new(@"<br\s*/?>", RegexOptions.IgnoreCase);
    static readonly Regex ParaEnd = new(@"</p\s*>", RegexOptions.IgnoreCase);
    static readonly Regex Tag = new(@"<[^>]*>");

    public static string Strip(string? html)
    {
        if (string.IsNullOrEmpty(html)) return "";
        var s = ParaEnd.Replace(Br.Replace(html, "\n"), "\n");
        return WebUtility.HtmlDecode(Tag.Replace(s, "")).Trim();
    }

    /// <summary>Inverse of the views' HtmlEscape: "&lt;p&gt;a&lt;/p&gt;&lt;p&gt;b&lt;br/&gt;c&lt;/p&gt;" → "a\n\nb\nc".</summary>
    public static string DecodeAndStrip(string? html)
    {
        if (string.IsNullOrEmpty(html)) return "";
        var s = html.Replace("</p><p>", "\n\n").Replace("<br/>", "\n");
        // Tags go before entities are decoded, so escaped "&lt;b&gt;" the user typed survives.
        return WebUtility.HtmlDecode(Tag.Replace(s, ""));
    }

    public static string FullText(MailMessage m) => string.IsNullOrEmpty(m.Text) ? Strip(m.Html) : m.Text;
}
