using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace LanviMex.Core.Issues
{
    /// <summary>
    /// The optional second copy of an issue - a folder the engineer names as free text, possibly with tokens.
    ///
    /// Two things this deliberately is not:
    /// it is not validated against any real path, because on the engineer's side these are network paths to
    /// servers and folders that may well not exist yet; and token levels are permissive on purpose, because
    /// project techs type these and should be able to write what they mean. Only the things that actually
    /// break a path are refused.
    /// </summary>
    public static class IssueCopy
    {
        /// <summary>
        /// Rewrite the template into a real folder. The date and reason are
        /// sanitised the same way the project name would be, because they end up in a path.
        /// </summary>
        public static string Resolve(string template, string projectNumber, string projectName,
            string reason, DateTime date)
        {
            // Tokens are replaced in this order and each value goes through SafeName, which turns
            // braces into hyphens. A value such as "{Reason}" therefore can't become a token for a
            // later pass. A reason of "For review/comment" lands as "For review-comment". A null
            // value throws only if its token appears in the template.
            return Replace(Replace(Replace(Replace(template.Trim(), "{ProjectNumber}", projectNumber),
                "{ProjectName}", projectName), "{Date}", date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)), "{Reason}", reason);
        }

        /// <summary>Case-insensitive, because techs will write {projectnumber} and that is fine.</summary>
        private static string Replace(string text, string token, string value)
        {
            // The replacement comes from an evaluator, not a replacement string, so a '$' in a
            // project name is kept literally and is never read as a group reference.
            return Regex.Replace(text, Regex.Escape(token), _ => SafeName(value), RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Whether this text could be a folder at all, or null when it is. This is the question the
        /// engineer asks before leaving the window, so it must not claim a path that no Windows program
        /// could open. <see cref="SafeName"/> cannot be the test, because it also rewrites any stray { or
        /// } in the name it is protecting, which lets text with a leftover token pass as if resolved.
        /// </summary>
        public static string Problem(string folder)
        {
            // A null folder is treated as empty and gets the same message.
            var value = (folder ?? "").Trim();
            if (value.Length == 0) return "Enter the folder to copy the issue to.";

            // Device paths are checked before the shape test, so they get their own message rather
            // than the generic one.
            if (value.StartsWith(@"\\.\", StringComparison.Ordinal) || value.StartsWith(@"\\?\", StringComparison.Ordinal))
                return @"Use an ordinary network path or drive, not a device path.";

            // Accepts only \\server\share... with a server name that doesn't start with '.', or a
            // drive letter followed by a backslash. Relative paths, "P:" on its own, and
            // forward-slash forms all fail here.
            if (!Regex.IsMatch(value, @"^(\\\\[^\\/:*?""<>|.][^\\/:*?""<>|]*\\[^\\/:*?""<>|]+|[A-Za-z]:\\)"))
                return @"Use a network path such as \\server\Projects\... "
                    + @"or a full path such as P:\Projects\...";

            // Backslash is the separator and stays allowed. The drive colon has already passed the
            // shape test above, so any colon after the prefix is refused.
            if (value.IndexOfAny(@"*?""<>|/".ToCharArray()) >= 0 || value.IndexOf(':', 2) >= 0)
                return @"The folder can't contain / : * ? "" < > or |.";
            // This catches any {...} that is still left, including names that were never tokens,
            // such as {Phase}.
            var leftover = Regex.Match(value, @"\{[^}]*\}");
            if (leftover.Success) return "The folder still has a token in it: " + leftover.Value + ".";
            // ".." is refused only as a whole segment. "v1..final" or "a..b" inside a name still
            // pass.
            if (Regex.IsMatch(value, @"(^|\\)\.\.(\\|$)")) return @"The folder can't contain "".."".";
            // The limit covers the folder alone; sheet file names are added beneath it when
            // copying.
            if (value.Length > 200) return "The folder's path is too long; shorten the copy folder template.";
            return null;
        }

        /// <summary>
        /// Copy the export to a folder to be made fresh, writing a copy of the manifest into it as well -
        /// the manifest is the record of exactly what was sent, so leaving it behind would make the copy
        /// the odd one out. Another issue is never overwritten; if the folder already holds one, a (2) is added.
        /// </summary>
        /// <remarks>
        /// The manifest is written first, so a copy that fails part way leaves a manifest naming files
        /// that are not all there. A broken copy is kept as it is, for someone to delete.
        /// </remarks>
        public static string Copy(IssueManifest manifest, string sourceFolder, string folder)
        {
            // Every file is checked before any folder is made, so a missing export fails without
            // leaving an empty destination behind.
            var files = FilesOf(manifest).Select(name => Path.Combine(sourceFolder, name)).ToList();
            foreach (var file in files)
                if (!File.Exists(file)) throw new FileNotFoundException("The exported file " + Path.GetFileName(file) + " is missing.", file);

            // FreeFolder hands back this issue's own folder if it already exists. Repeating a copy
            // therefore overwrites the same files rather than making a new numbered folder.
            var destination = FreeFolder(folder.Trim(), manifest.IssueId);
            Directory.CreateDirectory(destination);
            // Written without a byte order mark, so the file starts with '{'.
            File.WriteAllText(Path.Combine(destination, LocalOutbox.ManifestFileName), manifest.ToJson(), new UTF8Encoding(false));
            foreach (var file in files) File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), true);
            return destination;
        }

        /// <summary>
        /// Put aside a finished export that could not be delivered, so a second attempt can be made later -
        /// usually after a network drive comes back - without exporting again. The folder holds the files
        /// and the manifest; when the drive becomes reachable <see cref="CopyKept"/> moves it, record and all.
        /// </summary>
        public static string Retain(IssueManifest manifest, string sourceFolder, string root = null)
        {
            // The folder is named by IssueId alone. CopyKept reads the issue id back from this
            // folder name, so the two must stay in step.
            var folder = Path.Combine(root ?? RetainedRoot, manifest.IssueId);
            Directory.CreateDirectory(folder);
            foreach (var name in FilesOf(manifest))
            {
                var file = Path.Combine(sourceFolder, name);
                if (!File.Exists(file)) throw new FileNotFoundException("The exported file " + name + " is missing.", file);
                File.Copy(file, Path.Combine(folder, name), true);
            }
            // The manifest is written last here, unlike in Copy. A kept folder with a manifest has
            // every file. CopyKept refuses a folder that has no manifest.
            File.WriteAllText(Path.Combine(folder, LocalOutbox.ManifestFileName), manifest.ToJson(), new UTF8Encoding(false));
            return folder;
        }

        /// <summary>
        /// Move a folder that could not be delivered on the first attempt on to the drive that has come
        /// back, under the same rules as <see cref="Copy"/> - a (2) rather than overwriting another issue.
        /// </summary>
        /// <remarks>
        /// The kept copy is removed once everything has been copied. A removal that is refused leaves it
        /// behind, for <see cref="TidyUp"/> to clear later.
        /// </remarks>
        public static string CopyKept(string retainedFolder, string folder)
        {
            var record = Path.Combine(retainedFolder, LocalOutbox.ManifestFileName);
            if (!File.Exists(record)) throw new FileNotFoundException("The kept copy of the issue is missing.", record);

            // The id comes from the folder name given by Retain. A renamed folder would never
            // match its earlier copy and would get a new numbered one.
            var issueId = new DirectoryInfo(retainedFolder).Name;
            var destination = FreeFolder(folder.Trim(), issueId);
            Directory.CreateDirectory(destination);
            File.Copy(record, Path.Combine(destination, LocalOutbox.ManifestFileName), true);
            // Only top-level files are copied. The manifest is skipped because it was copied
            // above.
            foreach (var file in Directory.GetFiles(retainedFolder)
                .Where(f => !string.Equals(Path.GetFileName(f), LocalOutbox.ManifestFileName, StringComparison.OrdinalIgnoreCase)))
                File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), true);
            // A kept copy piles up otherwise, and a stale one is worse than none: delivering it twice
            // would send the older issue again.
            TryDelete(retainedFolder);
            return destination;
        }

        /// <summary>Where retained copies are kept. Per-user on purpose.</summary>
        public static string RetainedRoot => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LanviMex", "Copies to retry");

        /// <summary>How long a retained copy is kept. Generous, because the network drive may be out for days.</summary>
        public static readonly TimeSpan KeepFor = TimeSpan.FromDays(30);

        /// <summary>
        /// Remove retained copies that were never delivered within <see cref="KeepFor"/>.
        /// </summary>
        public static void TidyUp(string root = null, DateTime? now = null)
        {
            var folder = root ?? RetainedRoot;
            if (!Directory.Exists(folder)) return;
            // The now argument is compared with a UTC write time, so it must be UTC too. A folder
            // written exactly at the cutoff is kept. With KeepFor at 30 days, a folder last
            // written 31 days ago goes.
            var cutoff = (now ?? DateTime.UtcNow) - KeepFor;
            foreach (var dir in Directory.GetDirectories(folder))
                if (Directory.GetLastWriteTimeUtc(dir) < cutoff) TryDelete(dir);
        }

        /// <summary>Removing one of these is refused by anything holding it open, and nothing here may fail.</summary>
        private static void TryDelete(string folder)
        {
            // Only these two failures are swallowed; any other exception still reaches the caller.
            try { Directory.Delete(folder, true); }
            catch (IOException) { /* left behind, to go next time */ }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// The PDF is always included; the DWG is included only when HasDwg, which needs both a
        /// name and a hash. Names are joined to the source folder as given.
        /// </summary>
        private static IEnumerable<string> FilesOf(IssueManifest manifest)
        {
            return manifest.Sheets.SelectMany(s => s.HasDwg
                ? new[] { s.PdfFileName, s.DwgFileName }
                : new[] { s.PdfFileName });
        }

        /// <summary>
        /// Try the folder as typed, then with a (2), then (3) - but stop and reuse one that is already
        /// holding this issue, so doing the same thing twice shows the same result rather than leaving
        /// one folder per attempt. Another issue's folder is never touched; the manifest names its own
        /// IssueId for exactly this check.
        /// </summary>
        private static string FreeFolder(string folder, string issueId)
        {
            // Tries the name as typed, then "(2)" up to "(99)". For example, "\\srv\Issues\A" is
            // followed by "\\srv\Issues\A (2)". An empty or missing folder counts as free. After
            // 99 tries it gives up.
            for (var attempt = 1; attempt < 100; attempt++)
            {
                var candidate = attempt == 1 ? folder : folder + " (" + attempt + ")";
                if (!Directory.Exists(candidate) || !Directory.EnumerateFileSystemEntries(candidate).Any()) return candidate;
                if (IsIssue(candidate, issueId)) return candidate;
            }
            throw new IOException("Too many issues already in " + folder + ". Put {Date} and {Reason} in the copy folder so each issue gets its own.");
        }

        private static bool IsIssue(string folder, string issueId)
        {
            var record = Path.Combine(folder, LocalOutbox.ManifestFileName);
            try
            {
                // This is a text match on the manifest as ToJson writes it: the key, a colon, one
                // space, then the quoted id. A different spacing would never match, and each retry
                // would take a new numbered folder.
                return File.Exists(record)
                    && File.ReadAllText(record).Contains("\"issueId\": \"" + issueId + "\"");
            }
            catch (IOException) { return false; }
        }

        /// <summary>
        /// What makes a text safe where a folder name is wanted, without making anyone work out why.
        /// Invalid characters, and the tokens braces, become hyphens; the rest is left as typed, which is
        /// the point - this field gets free text and should stop refusing it halfway through.
        /// </summary>
        internal static string SafeName(string value)
        {
            var result = new StringBuilder();
            var invalid = Path.GetInvalidFileNameChars();
            // Example: " Stage 2 / Tender. " becomes "Stage 2 - Tender". A value made only of dots
            // or spaces becomes empty. A null value throws.
            var text = value.Trim();
            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                result.Append(Array.IndexOf(invalid, c) >= 0 || c == '{' || c == '}' ? '-' : c);
            }
            // A trailing dot is dropped by Windows rather than kept, so the name that would be created
            // would not be the one the engineer sees.
            return result.ToString().Trim().TrimEnd('.');
        }
    }

    /// <summary>The PROJECT_NUMBER and PROJECT_NAME a model carries, plus the central file it came from.</summary>
    public sealed class ModelSnapshot
    {
        public string Title { get; set; } = "";
        public string PathName { get; set; } = "";
        public string ProjectNumber { get; set; } = "";
        public string ProjectName { get; set; } = "";
        /// <summary>Whether the model begins each sheet's revision sequence numbers again per sheet.</summary>
        public bool PerSheetNumbering { get; set; }
        public List<SheetInfo> Sheets { get; set; } = new List<SheetInfo>();
        public List<RevisionInfo> Revisions { get; set; } = new List<RevisionInfo>();
        /// <summary>Revision sequences, which are what Revit numbers revisions by.</summary>
        public List<SequenceInfo> Sequences { get; set; } = new List<SequenceInfo>();
        public List<SheetSetInfo> SheetSets { get; set; } = new List<SheetSetInfo>();
        public List<string> DwgExportSetups { get; set; } = new List<string>();
        public string CentralPath { get; set; } = "";

        /// <summary>
        /// The name a project is filed under: the project number when there is one, then the central
        /// path, and the model title as the last resort.
        /// </summary>
        public string ProjectKey
        {
            get
            {
                // Trimmed, so "  1234 " and "1234" file together. The title is the last resort and
                // may itself be empty.
                if (IsRealProjectNumber(ProjectNumber)) return ProjectNumber.Trim();
                if (!string.IsNullOrWhiteSpace(CentralPath)) return CentralPath.Trim();
                return Title;
            }
        }

        /// <summary>Whether a project number is worth filing under, rather than the info field's empty prompt.</summary>
        public static bool IsRealProjectNumber(string number)
        {
            var value = number?.Trim() ?? "";
            // The info field's own prompt text, in any case, counts as no number.
            return value.Length > 0 && !string.Equals(value, "Project Number", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The project this model is bound to, if one has been chosen.</summary>
        public ProjectBinding Binding { get; set; }
    }

    public sealed class SheetInfo
    {
        public long Id { get; set; }
        public bool IsPlaceholder { get; set; }
        public string UniqueId { get; set; } = "";
        public string Number { get; set; } = "";
        public string Name { get; set; } = "";
        public List<long> RevisionIds { get; set; } = new List<long>();
        /// <summary>The number Revit displays for each revision, keyed by its element id.</summary>
        public Dictionary<long, string> RevisionCodes { get; set; } = new Dictionary<long, string>();
        public List<long> CloudRevisionIds { get; set; } = new List<long>();
        public long? CurrentRevisionId { get; set; }
        public string OwnedByOtherUser { get; set; }
        public Dictionary<string, string> Fields { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    public sealed class RevisionInfo
    {
        public long Id { get; set; }
        /// <summary>The order Revit lists it in.</summary>
        public int Order { get; set; }
        public string UniqueId { get; set; } = "";
        public string Description { get; set; } = "";
        public string Date { get; set; } = "";
        public string Code { get; set; } = "";
        public bool Issued { get; set; }
        public long? SequenceId { get; set; }
        public string OwnedByOtherUser { get; set; }
        /// <summary>
        /// Example: Code "P2", Description "For tender", no date, issued gives "P2 - For tender
        /// [issued]".
        /// </summary>
        public string Label => (string.IsNullOrEmpty(Code) ? "" : Code + " - ") + Description
            + (string.IsNullOrEmpty(Date) ? "" : " (" + Date + ")") + (Issued ? " [issued]" : "");
    }

    public sealed class SequenceInfo
    {
        public long Id { get; set; }
        public string Name { get; set; } = "";
    }

    public sealed class SheetSetInfo
    {
        public string Name { get; set; } = "";
        public List<long> SheetIds { get; set; } = new List<long>();
    }

    /// <summary>One thing the engineer should see before issuing. Defined here; produced by the Revit host.</summary>
    public sealed class CheckResult
    {
        public CheckResult(CheckSeverity severity, string code, string message, IEnumerable<string> sheetNumbers = null)
        {
            Severity = severity;
            Code = code;
            Message = message;
            // A null list becomes empty. ToList takes a copy, so later changes to the caller's
            // sequence don't show here.
            SheetNumbers = (sheetNumbers ?? Enumerable.Empty<string>()).ToList();
        }

        public CheckSeverity Severity { get; }
        public string Code { get; }
        public string Message { get; }
        public IReadOnlyList<string> SheetNumbers { get; }

        public override string ToString() => Severity + " " + Code + ": " + Message;
    }

    /// <summary>
    /// Firm conventions a model may carry, checked before issuing.
    /// </summary>
    /// <note type="implementation">
    /// # = digit, @ = letter, anything else matched literally. A pattern with no # or @ in it is exact.
    /// </note>
    public sealed class PreflightRules
    {
        public bool NumberFits(string number)
        {
            // With no patterns, every number fits. Both sides are trimmed, and a null number
            // throws.
            return SheetNumberPatterns.Count == 0 || SheetNumberPatterns.Any(p => Matches(p.Trim(), number.Trim()));
        }

        internal static bool Matches(string pattern, string number)
        {
            // Lengths must be equal. "A-###" matches "a-101", because literals are compared
            // ignoring case, but not "A-1010" or "A-10B".
            if (pattern.Length != number.Length) return false;
            for (var i = 0; i < pattern.Length; i++)
            {
                var ok = pattern[i] == '@' ? char.IsLetter(number[i])
                    : pattern[i] == '#' ? char.IsDigit(number[i])
                    : char.ToUpperInvariant(pattern[i]) == char.ToUpperInvariant(number[i]);
                if (!ok) return false;
            }
            return true;
        }

        public List<string> RequiredSheetFields { get; set; } = new List<string>();
        /// <summary>Patterns understood by <see cref="NumberFits"/>.</summary>
        public List<string> SheetNumberPatterns { get; set; } = new List<string>();
    }
}
