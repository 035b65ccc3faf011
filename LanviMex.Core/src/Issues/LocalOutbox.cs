/*
 * Files each finished issue under a root folder on this computer. Publish copies the staged PDFs
 * and DWGs plus issue.json into a folder per project and per issue, then appends one row for each
 * sheet to a shared tab-separated index. ForProject reads the index back to list what was issued
 * for a project. FolderOf reads it so Publish can return the folder of an issue already filed.
 * Reads open the index with sharing that lets writers carry on, and each append adds whole lines
 * in one write.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using LanviMex.Core.Json;

namespace LanviMex.Core.Issues
{
    /// <summary>
    /// Issues filed into a folder on this computer, one folder per issue under its project, with a
    /// tab-separated index of every sheet issued.
    /// </summary>
    public sealed class LocalOutbox : IIssueDestination, IIssueSink, IIssueHistory
    {
        public const string IndexFileName = "issued-sheets.tsv";
        public const string ManifestFileName = "issue.json";
        /// <summary>
        /// AppendIndex writes the columns in this order. Readers skip this exact line and rely on
        /// column positions, with folder as an optional seventh column.
        /// </summary>
        private const string IndexHeader = "project\tsheet\trev\trevisionUniqueId\tissueId\tissuedUtc\tfolder";

        public LocalOutbox(string root)
        {
            Root = root;
        }

        public string Root { get; }

        public string Description => "A folder on this computer: " + Root;

        /// <summary>
        /// There is no server project here, and the result is a folder path rather than a link.
        /// </summary>
        public ProjectBinding Binding => null;

        public bool ResultIsLink => false;

        public static string DefaultRoot => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "LanviMex Issues");

        /// <summary>
        /// Copy the staged files into a fresh folder for this issue. The folder is built under a
        /// ".partial" name and renamed only once complete, so a half-written issue never looks finished.
        /// An issue already in the index is not filed twice.
        /// </summary>
        public string Publish(IssueManifest manifest, string stagingFolder)
        {
            // Checked before anything is created, so calling Publish again with the same IssueId
            // returns the first folder instead of filing a duplicate.
            var existing = FolderOf(manifest.IssueId);
            if (existing != null) return existing;

            // The folder is named after the project number, or after the model title when the
            // number is blank or is only the "Project Number" prompt. The index row still uses
            // manifest.ProjectKey.
            var project = ModelSnapshot.IsRealProjectNumber(manifest.ProjectNumber) ? manifest.ProjectNumber : manifest.ModelTitle;
            var projectFolder = Path.Combine(Root, SafeName(project, "Unnamed project"));
            // The name is the local creation time as yyyy-MM-dd HHmm, a space, then the cleaned
            // reason, or "Issue" when the reason cleans down to nothing.
            var name = manifest.CreatedUtc.ToLocalTime().ToString("yyyy-MM-dd HHmm", CultureInfo.InvariantCulture)
                + " " + SafeName(manifest.IssueReason, "Issue");
            // Unique adds (2), (3) and so on until neither the name nor its .partial twin exists.
            var folder = Unique(Path.Combine(projectFolder, name));
            var partial = folder + ".partial";
            var moved = false;
            try
            {
                Directory.CreateDirectory(partial);
                foreach (var sheet in manifest.Sheets)
                {
                    foreach (var file in sheet.HasDwg ? new[] { sheet.PdfFileName, sheet.DwgFileName } : new[] { sheet.PdfFileName })
                    {
                        var source = Path.Combine(stagingFolder, file);
                        if (!File.Exists(source))
                            throw new FileNotFoundException("The exported file " + file + " for " + sheet.SheetNumber + " is missing.", source);
                        // Overwrite is false, so two sheets naming the same file make this throw,
                        // and the partial folder is then removed.
                        File.Copy(source, Path.Combine(partial, file), false);
                    }
                }
                File.WriteAllText(Path.Combine(partial, ManifestFileName), manifest.ToJson(), new UTF8Encoding(false));
                // The rename happens only after every file and the manifest are in place.
                Directory.Move(partial, folder);
                moved = true;
                // The index is written after the move. If the append fails, moved is true and the
                // catch removes the finished folder too, so no filed folder is left without its
                // index rows.
                AppendIndex(manifest, folder);
                return folder;
            }
            catch
            {
                // Errors while deleting are swallowed, so the exception that is rethrown is the
                // original one.
                TryDelete(moved ? folder : partial);
                throw;
            }
        }

        public IReadOnlyList<IssuedSheetRecord> ForProject(string projectKey)
        {
            var index = Path.Combine(Root, IndexFileName);
            if (!File.Exists(index)) return Array.Empty<IssuedSheetRecord>();

            var records = new List<IssuedSheetRecord>();
            foreach (var line in ReadLinesShared(index))
            {
                // Blank lines and the header are skipped. Rows with fewer than six columns, or
                // with another project key (matched ignoring case), are passed over.
                if (line.Length == 0 || line == IndexHeader) continue;
                var fields = line.Split('\t');
                if (fields.Length < 6 || !string.Equals(fields[0], projectKey, StringComparison.OrdinalIgnoreCase)) continue;
                // A timestamp that fails to parse leaves issuedUtc at DateTime.MinValue; the row
                // is still kept.
                DateTime.TryParse(fields[5], CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var issuedUtc);
                records.Add(new IssuedSheetRecord
                {
                    ProjectKey = fields[0],
                    SheetNumber = fields[1],
                    RevisionCode = fields[2],
                    RevisionUniqueId = fields[3],
                    IssueId = fields[4],
                    IssuedUtc = issuedUtc,
                });
            }
            return records;
        }

        /// <summary>The folder an issue was already filed into, or null when it is not in the index.</summary>
        private string FolderOf(string issueId)
        {
            var index = Path.Combine(Root, IndexFileName);
            if (!File.Exists(index)) return null;
            foreach (var line in ReadLinesShared(index))
            {
                var fields = line.Split('\t');
                // Rows written without the seventh folder column, or with it empty, fall back to
                // Root.
                if (fields.Length >= 6 && fields[4] == issueId)
                    return fields.Length >= 7 && fields[6].Length > 0 ? fields[6] : Root;
            }
            return null;
        }

        private void AppendIndex(IssueManifest manifest, string folder)
        {
            Directory.CreateDirectory(Root);
            var index = Path.Combine(Root, IndexFileName);
            var text = new StringBuilder();
            // The header goes in only when the index is missing or empty. If an earlier write left
            // no final newline, one is added so the new rows start on a line of their own.
            if (!File.Exists(index) || new FileInfo(index).Length == 0) text.Append(IndexHeader).Append('\n');
            else if (!EndsWithNewLine(index)) text.Append('\n');

            foreach (var sheet in manifest.Sheets)
            {
                // Free text passes through Tsv, so a tab or line break in it cannot shift the
                // columns or split a row. IssueId is written as it is.
                text.Append(Tsv(manifest.ProjectKey)).Append('\t')
                    .Append(Tsv(sheet.SheetNumber)).Append('\t')
                    .Append(Tsv(sheet.RevisionCode)).Append('\t')
                    .Append(Tsv(manifest.RevisionUniqueId)).Append('\t')
                    .Append(manifest.IssueId).Append('\t')
                    .Append(JsonWriter.Iso(manifest.CreatedUtc)).Append('\t')
                    .Append(Tsv(folder)).Append('\n');
            }

            var bytes = new UTF8Encoding(false).GetBytes(text.ToString());
            // All rows go out in one append-mode write. Readers may open the file meanwhile, but
            // other writers are kept out while it is open.
            using (var stream = new FileStream(index, FileMode.Append, FileAccess.Write, FileShare.Read))
                stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>Read the whole index while letting others keep writing to it.</summary>
        private static IEnumerable<string> ReadLinesShared(string path)
        {
            var lines = new List<string>();
            // All lines are read into a list and the file is closed before returning, so the
            // caller's loop does not hold the index open.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                string line;
                while ((line = reader.ReadLine()) != null) lines.Add(line);
            }
            return lines;
        }

        private static bool EndsWithNewLine(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                if (stream.Length == 0) return true;
                // Looks only at the last byte, so a file ending in \r\n also counts, since its
                // last byte is \n.
                stream.Seek(-1, SeekOrigin.End);
                return stream.ReadByte() == '\n';
            }
        }

        private static void TryDelete(string folder)
        {
            try
            {
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        private static string Tsv(string value)
        {
            // Each tab, carriage return and line feed becomes one space. For example, "A\tB"
            // becomes "A B".
            return (value ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
        }

        private static string Unique(string path)
        {
            var candidate = path;
            var attempt = 2;
            while (Directory.Exists(candidate) || Directory.Exists(candidate + ".partial"))
            {
                candidate = path + " (" + attempt + ")";
                attempt++;
            }
            return candidate;
        }

        internal static string SafeName(string value, string fallback)
        {
            var invalid = new HashSet<char>(Path.GetInvalidFileNameChars());
            // Each invalid file-name character becomes an underscore, then spaces and then dots
            // are trimmed from both ends. For example, " Rev A/B. " becomes "Rev A_B". An empty
            // result gives the fallback.
            var name = new string((value ?? "").Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim().Trim('.');
            return name.Length != 0 ? name : fallback;
        }
    }
}
