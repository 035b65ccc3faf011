/*
 * Turns a file-name template into an ordered list of literal and token parts once, then renders a
 * name per sheet by substituting values and cleaning the result. Parse does the checking: a
 * doubled brace stands for a literal brace, a single brace pair must enclose a known token, and
 * any other stray brace throws FormatException. Render joins the parts using SheetNameValues.Get,
 * then Clean swaps characters not allowed in file names for underscores and trims spaces and dots
 * from the ends.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace LanviMex.Core.Naming
{
    /// <summary>
    /// A template for the names of the files in a project's drawings folder:
    /// <c>{SheetNumber}-{SheetName}[{Rev}]</c>, with each token swapped for its value.
    /// Anything outside a token is kept as it stands.
    /// </summary>
    public sealed class FileNameTemplate
    {
        /// <summary>
        /// With SheetNumber "A101", SheetName "Plan" and Rev "B", this gives "A101-Plan[B]".
        /// </summary>
        public const string Default = "{SheetNumber}-{SheetName}[{Rev}]";

        public string Template { get; }
        /// <summary>
        /// Adjacent literal characters are merged into one part, and each token keeps the trimmed
        /// name exactly as it was written.
        /// </summary>
        readonly List<Part> _parts;

        FileNameTemplate(string template, List<Part> parts)
        {
            Template = template;
            _parts = parts;
        }

        /// <summary>Reads a template, throwing <see cref="FormatException"/> if a bracket is wrong or a token is not known.</summary>
        public static FileNameTemplate Parse(string template)
        {
            if (template == null) throw new ArgumentNullException(nameof(template));
            if (template.Trim().Length == 0)
                throw new FormatException("The file-name template is empty.");

            var parts = new List<Part>();
            var literal = new StringBuilder();

            int i = 0;
            while (i < template.Length)
            {
                char c = template[i];

                // Escapes are checked before single braces, so "{{Rev}}" becomes the literal text
                // "{Rev}" rather than a token.
                if (c == '{' && i + 1 < template.Length && template[i + 1] == '{')
                {
                    literal.Append('{');
                    i += 2;
                    continue;
                }

                if (c == '}' && i + 1 < template.Length && template[i + 1] == '}')
                {
                    literal.Append('}');
                    i += 2;
                    continue;
                }

                if (c == '{')
                {
                    // The first closing brace ends the token, so "{Sheet{Name}" reads the name
                    // "Sheet{Name" and fails the known-token check.
                    int close = template.IndexOf('}', i + 1);
                    if (close < 0)
                        throw new FormatException($"Unclosed '{{' at position {i + 1} in \"{template}\".");

                    // The name is trimmed and the token set ignores case, so "{ rev }" is
                    // accepted.
                    string name = template.Substring(i + 1, close - i - 1).Trim();
                    if (!KnownTokens.Contains(name))
                        throw new FormatException(
                            $"Unknown token {{{name}}} in \"{template}\". Known tokens: " +
                            "{SheetNumber}, {SheetName}, {Rev}, {ProjectNumber}.");

                    // Pending literal text is flushed first so the parts keep the template's
                    // order.
                    if (literal.Length > 0)
                    {
                        parts.Add(Part.Literal(literal.ToString()));
                        literal.Clear();
                    }
                    parts.Add(Part.Token(name));
                    i = close + 1;
                    continue;
                }

                // A lone closing brace that is not part of "}}" has no opening brace to match.
                if (c == '}')
                    throw new FormatException(
                        $"Unexpected '}}' at position {i + 1} in \"{template}\".");

                literal.Append(c);
                i++;
            }

            if (literal.Length > 0) parts.Add(Part.Literal(literal.ToString()));

            return new FileNameTemplate(template, parts);
        }

        /// <summary>
        /// The file name for these values, with characters a file name cannot hold replaced.
        /// Throws <see cref="FormatException"/> if the result would be empty.
        /// </summary>
        public string Render(SheetNameValues values)
        {
            if (values == null) throw new ArgumentNullException(nameof(values));

            var sb = new StringBuilder();
            foreach (var part in _parts)
                sb.Append(part.IsToken ? values.Get(part.Text) : part.Text);

            // Cleaning happens after substitution, so a slash inside a value is replaced too:
            // "Plan/Level 1" gives "A101-Plan_Level 1[B]".
            string name = Clean(sb.ToString());
            // The default template never gives an empty name because its dash and brackets remain,
            // but a template such as "{Rev}" with an empty Rev does.
            if (name.Length == 0)
                throw new FormatException(
                    $"The template \"{Template}\" produced an empty file name for sheet \"{values.SheetNumber}\".");

            return name;
        }

        static string Clean(string name)
        {
            var sb = new StringBuilder(name.Length);
            foreach (char c in name)
                sb.Append(c < 0x20 || Array.IndexOf(InvalidChars, c) >= 0 ? '_' : c);

            // Trimming spaces, then dots, then spaces again turns ". name ." into "name".
            return sb.ToString().Trim().Trim('.').Trim();
        }

        static readonly HashSet<string> KnownTokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SheetNumber", "SheetName", "Rev", "ProjectNumber"
        };

        /// <summary>
        /// Characters in this list and any below 0x20 are each replaced by an underscore.
        /// </summary>
        static readonly char[] InvalidChars = { '<', '>', ':', '"', '/', '\\', '|', '?', '*' };

        /// <summary>
        /// When IsToken is true, Text is a token name looked up at render time; otherwise Text is
        /// copied into the name as it stands.
        /// </summary>
        readonly struct Part
        {
            public readonly bool IsToken;
            public readonly string Text;

            private Part(bool isToken, string text) { IsToken = isToken; Text = text; }

            public static Part Literal(string text) => new Part(false, text);
            public static Part Token(string name) => new Part(true, name);
        }
    }
}
