/*
 * Supplies display text for mail folders, keyed by lowercase folder ids such as "inbox" or
 * "trash". Two dictionaries give names and glyphs, and three switch methods give labels and
 * empty-folder copy. EmptyDetail falls back to Label, so ids it doesn't list still get a readable
 * sentence.
 */
using System.Collections.Generic;

namespace RenteMex.Linux.Views;

/// <summary>Folder list + "empty folder" copy.</summary>
public static class MailFolders
{
    /// <summary>
    /// Maps folder ids to display names. "trash" shows as "Deleted Items". "important" and "chats"
    /// have names here but no case in Label, so Label returns those raw ids.
    /// </summary>
    public static readonly Dictionary<string, string> FolderOrder = new()
    {
        ["inbox"] = "Inbox",
        ["starred"] = "Starred",
        ["snoozed"] = "Snoozed",
        ["important"] = "Important",
        ["chats"] = "Chats",
        ["scheduled"] = "Scheduled",
        ["sent"] = "Sent",
        ["drafts"] = "Drafts",
        ["archive"] = "Archive",
        ["junk"] = "Junk",
        ["trash"] = "Deleted Items",
    };

    /// <summary>
    /// Glyph characters for ten ids. There are no entries for "important" or "chats".
    /// </summary>
    public static readonly Dictionary<string, string> FolderGlyphs = new()
    {
        ["inbox"] = "\uE715",
        ["unread"] = "\uE8BD",
        ["drafts"] = "\uE70B",
        ["sent"] = "\uE724",
        ["scheduled"] = "\uE121",
        ["starred"] = "\uE734",
        ["snoozed"] = "\uE916",
        ["archive"] = "\uE7B8",
        ["junk"] = "\uE730",
        ["trash"] = "\uE74D",
    };

    /// <summary>
    /// Unknown ids, null included, reach the discard arm and get "No mail here."
    /// </summary>
    public static string EmptyTitle(string folder) =>
        folder switch
        {
            "inbox" => "You're all caught up.",
            "unread" => "No unread mail.",
            "drafts" => "No drafts.",
            "sent" => "Nothing sent yet.",
            "scheduled" => "Nothing scheduled.",
            "starred" => "No starred conversations.",
            "snoozed" => "Nothing snoozed.",
            "archive" => "Archive is empty.",
            "junk" => "Junk is empty.",
            "trash" => "Trash is empty.",
            _ => "No mail here.",
        };

    /// <summary>
    /// The fallback uses Label. For example, "junk" gives "Nothing in Junk right now.", and
    /// "custom:work" gives "Nothing in Label right now."
    /// </summary>
    public static string EmptyDetail(string folder) =>
        folder switch
        {
            "inbox" => "New RenteMex lands here. Sync keeps phones and this PC in lockstep.",
            "trash" => "Deleted conversations stay here until you empty trash.",
            "scheduled" => "Schedule a send from New mail.",
            _ => $"Nothing in {Label(folder)} right now.",
        };

    /// <summary>
    /// The "custom:" check is ordinal and case-sensitive, so "Custom:x" comes back unchanged. A
    /// null folder reaches StartsWith and throws NullReferenceException.
    /// </summary>
    public static string Label(string folder) =>
        folder switch
        {
            "inbox" => "Inbox",
            "unread" => "Unread",
            "drafts" => "Drafts",
            "sent" => "Sent",
            "scheduled" => "Scheduled",
            "starred" => "Starred",
            "snoozed" => "Snoozed",
            "archive" => "Archive",
            "junk" => "Junk",
            "trash" => "Deleted Items",
            _ when folder.StartsWith("custom:", System.StringComparison.Ordinal) =>
                "Label",
            _ => folder,
        };
}
