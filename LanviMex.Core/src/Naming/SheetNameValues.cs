using System;

namespace LanviMex.Core.Naming
{
    /// <summary>The values the sheet-name template substitutes in.</summary>
    public sealed class SheetNameValues
    {
        public string SheetNumber { get; set; } = "";
        public string SheetName { get; set; } = "";
        public string Rev { get; set; } = "";
        public string ProjectNumber { get; set; } = "";

        internal string Get(string token)
        {
            // Upper-casing matches the case-insensitive token list in Parse. A null value renders
            // as empty text.
            switch (token.ToUpperInvariant())
            {
                case "SHEETNUMBER": return SheetNumber ?? "";
                case "SHEETNAME": return SheetName ?? "";
                case "REV": return Rev ?? "";
                case "PROJECTNUMBER": return ProjectNumber ?? "";
                default:
                    // Parse refuses unknown tokens, so this is a programming error, not user input.
                    throw new FormatException($"Unknown token {{{token}}}.");
            }
        }
    }
}
