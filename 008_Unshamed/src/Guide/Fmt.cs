using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Unshamed.Guide
{
    // Text for the two places the guide is read: a pinned panel, where color
    // and size tags format it, and a plain description, which is one plain
    // string. Plain text is the same call with the tags turned off.
    internal static class Fmt
    {
        internal const string Accent = "#FFA13C";
        internal const string Muted = "#A39884";
        private const string ListColor = "#D9CFBF";
        private const int ColumnChars = 24;

        /// <summary>
        /// In plain text this is a level-three Markdown heading, so it sits under each
        /// achievement's level-two heading in the dump.
        /// </summary>
        internal static string Heading(string text, bool rich) =>
            rich ? $"<size=112%><color={Accent}><b>{text}</b></color></size>" : "### " + text;

        // A requirement, its note tucked in beside it, barely noticeable.
        internal static string Sub(string title, string note, bool rich) =>
            rich ? $"<b>{title}</b>  <color={Muted}>{note}</color>" : $"{title} ({note})";

        // A labelled value, bold label.
        internal static string Label(string label, string text, bool rich) =>
            rich ? "<b>" + label + "</b> " + text : label + " " + text;

        internal static string Dim(string text, bool rich) =>
            rich ? $"<color={Muted}>{text}</color>" : text;

        /// <summary>
        /// Plain text gets no spacer at all, so plain sections run together line by line.
        /// </summary>
        internal static string Gap(bool rich) => rich ? "<size=45%>\n</size>" : "";

        // A list of names, small and two to a row. Rich text has no columns, so
        // this pads each name to a cell with a tab stop and groups runs of short
        // names into rows, a long one keeping a row of its own.
        internal static string Columns(IEnumerable<string> items, bool rich)
        {
            var names = items.ToList();
            // Plain lists are one comma-separated line with every tag stripped.
            if (!rich) return "  " + string.Join(", ", names.Select(Strip));

            var sb = new StringBuilder();
            sb.Append("<size=92%><color=" + ListColor + ">");
            string row = null;
            foreach (string n in names)
            {
                // Length is measured without tags, so markup cannot push a name onto its own row.
                // A name over 24 visible characters first flushes any waiting short name, then
                // takes a whole row.
                if (Strip(n).Length > ColumnChars)
                {
                    if (row != null) sb.Append(row).Append('\n');
                    row = null;
                    sb.Append(n).Append('\n');
                }
                else if (row == null) row = n;
                else
                {
                    // The second short name starts at half the width.
                    sb.Append(row).Append("<pos=50%>").Append(n).Append('\n');
                    row = null;
                }
            }
            if (row != null) sb.Append(row).Append('\n');
            // The final newline is dropped so the closing tags end on the last row instead of
            // adding an empty one.
            sb.Length = sb.Length > 0 && sb[sb.Length - 1] == '\n' ? sb.Length - 1 : sb.Length;
            return sb.Append("</color></size>").ToString();
        }

        /// <summary>
        /// Removes anything between angle brackets, including literal text that happens to look
        /// like a tag.
        /// </summary>
        internal static string Strip(string text) => Regex.Replace(text, "<[^>]+>", "");

        // A game string with its markup gone. An id the game never translated
        // comes back as its own bracketed echo, so the name of the thing that
        // carried it stands in instead.
        internal static string Loc(string token, string fallback)
        {
            string s = Localization.instance.Localize(token);
            // The fallback splits lowercase-to-capital or digit joins and underscores into spaces,
            // so "PineTree01" becomes "Pine Tree 01".
            if (s.Length == 0 || (s.StartsWith("[") && s.EndsWith("]")))
                return Regex.Replace(fallback, "(?<=[a-z])(?=[A-Z0-9])|_", " ").Trim();
            return Strip(s).Trim();
        }
    }
}
