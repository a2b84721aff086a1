/*
 * Matches diagnostic messages against localization templates and turns them back into template
 * keys plus arguments, so a caller can re-localize them. The constructor compiles each
 * "#BetterRocket_diag_" entry into an anchored regex. Translate tries these regexes from most to
 * least literal text, and it also translates each captured argument.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace BetterRocket
{
    internal sealed class DiagnosticCatalog
    {
        readonly Template[] templates;

        public DiagnosticCatalog(IEnumerable<KeyValuePair<string, string>> entries)
        {
            // Each <<n>> placeholder becomes a lazy group named a{n}, and the literal text between
            // placeholders is escaped. "Part <<1>> has no fuel" keeps 17 literal characters.
            templates = entries.Where(e => e.Key.StartsWith("#BetterRocket_diag_", StringComparison.Ordinal)).Select(e =>
            {
                string text = e.Value.Trim();
                var pattern = new System.Text.StringBuilder("\\A");
                int position = 0, arguments = 0, literal = 0;
                foreach (Match match in Regex.Matches(text, @"<<(\d+)>>"))
                {
                    string prefix = text.Substring(position, match.Index - position);
                    pattern.Append(Regex.Escape(prefix));
                    literal += prefix.Length;
                    int number = int.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                    // The argument count is the highest placeholder number, not the number of
                    // placeholders.
                    pattern.Append("(?<a" + number + ">.*?)");
                    arguments = Math.Max(arguments, number);
                    position = match.Index + match.Length;
                }
                string suffix = text.Substring(position);
                pattern.Append(Regex.Escape(suffix)).Append("\\z");
                literal += suffix.Length;
                // Templates are sorted by literal length, longest first, so a template like
                // "<<1>>" with no literal text is tried last and does not take messages meant for
                // more specific ones.
                return new Template
                {
                    Key = e.Key, Pattern = new Regex(pattern.ToString(), RegexOptions.Singleline | RegexOptions.CultureInvariant),
                    Arguments = arguments, LiteralLength = literal
                };
            }).OrderByDescending(t => t.LiteralLength).ToArray();
        }

        public string Translate(string message, Func<string, string[], string> format, int depth = 0)
        {
            // Deeper than 8 nested arguments, the text is returned as it is.
            if (message.Length == 0 || depth >= 8) return message;
            // Leading whitespace, such as indentation, is kept on a match, but trailing whitespace
            // is dropped.
            string leading = message.Substring(0, message.Length - message.TrimStart().Length);
            string original = message;
            message = message.Trim();
            foreach (Template template in templates)
            {
                Match match = template.Pattern.Match(message);
                if (!match.Success) continue;
                var arguments = new string[template.Arguments];
                for (int i = 0; i < arguments.Length; i++)
                    arguments[i] = Translate(match.Groups["a" + (i + 1)].Value, format, depth + 1);
                return leading + format(template.Key, arguments);
            }
            // With no match, the untrimmed input comes back unchanged.
            return original;
        }

        sealed class Template { public string Key = ""; public Regex Pattern; public int Arguments, LiteralLength; }
    }
}
