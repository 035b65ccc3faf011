/*
 * Holds the record of one issue and writes it as JSON through JsonWriter in a fixed nested layout:
 * top-level fields, then project, model and revision objects, then the warnings and sheets arrays.
 * The sheets' file names are what IssueCopy and LocalOutbox copy, and Sha256Of gives the hashes a
 * caller puts into each ManifestSheet. IssueResult carries the outcome of an issue back to the
 * caller. IssuedSheetRecord is one row read from the local index.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using LanviMex.Core.Json;

namespace LanviMex.Core.Issues
{
    /// <summary>
    /// The record of what was issued, written next to the PDFs and DWGs it describes. Plain JSON because the
    /// point is that it can be read with no tool at all.
    /// </summary>
    public sealed class IssueManifest
    {
        /// <summary>
        /// Written as schemaVersion at the top of each manifest, ahead of every other field.
        /// </summary>
        public const int SchemaVersion = 1;

        /// <summary>
        /// A fresh 32-character hex GUID for each instance. IssueCopy matches existing copy folders
        /// by this id, and LocalOutbox looks it up in its index so it does not file the same issue
        /// twice.
        /// </summary>
        public string IssueId { get; set; } = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Set in UTC when the object is made. LocalOutbox turns it into local time for the folder
        /// name and writes it in ISO form to the index.
        /// </summary>
        public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
        public string ToolVersion { get; set; } = "";
        public string RevitVersion { get; set; } = "";
        public string IssuedBy { get; set; } = "";

        public string ProjectKey { get; set; } = "";
        public string ProjectNumber { get; set; } = "";
        public string ProjectName { get; set; } = "";

        public string ModelTitle { get; set; } = "";
        public string ModelPath { get; set; } = "";
        public string ModelCentralPath { get; set; } = "";

        public List<CheckResult> Warnings { get; set; } = new List<CheckResult>();

        public string RevisionUniqueId { get; set; } = "";
        public string RevisionDescription { get; set; } = "";
        public string RevisionDate { get; set; } = "";
        public bool RevisionCreated { get; set; }
        public bool RevisionMarkedIssued { get; set; }
        /// <summary>
        /// Null when no sheet set was made, and passed to the writer as it is.
        /// </summary>
        public string SheetSetCreated { get; set; }
        public string IssueReason { get; set; } = "";
        public string Notes { get; set; } = "";
        public string DwgExportSetup { get; set; }
        public string ResubmitOf { get; set; }
        public List<ManifestSheet> Sheets { get; set; } = new List<ManifestSheet>();

        public string ToJson()
        {
            var w = new JsonWriter();
            // BeginObject(null) opens the root object without a key. RevisionDescription is
            // written twice: as description inside revision, and again as issueDescription at the
            // top level.
            w.BeginObject(null)
                .Value("schemaVersion", SchemaVersion)
                .Value("issueId", IssueId)
                .Value("createdUtc", JsonWriter.Iso(CreatedUtc))
                .Value("toolVersion", ToolVersion)
                .Value("revitVersion", RevitVersion)
                .Value("issuedBy", IssuedBy)
                .BeginObject("project")
                .Value("key", ProjectKey).Value("number", ProjectNumber).Value("name", ProjectName)
                .EndObject()
                .BeginObject("model")
                .Value("title", ModelTitle).Value("path", ModelPath).Value("centralPath", ModelCentralPath)
                .EndObject()
                .BeginObject("revision")
                .Value("uniqueId", RevisionUniqueId).Value("description", RevisionDescription)
                .Value("date", RevisionDate).Value("created", RevisionCreated)
                .Value("markedIssued", RevisionMarkedIssued)
                .EndObject()
                .Value("sheetSetCreated", SheetSetCreated)
                .Value("issueReason", IssueReason).Value("issueDescription", RevisionDescription)
                .Value("notes", Notes)
                .Value("dwgExportSetup", DwgExportSetup)
                .Value("supportsReview", true)
                .Value("resubmitOf", ResubmitOf);

            // Bounded on write, not only at the screen: at most 50 warnings, each message cut to 1000 characters.
            w.BeginArray("warnings");
            // Take(50) drops every warning past the fiftieth without noting it. A message over
            // 1000 characters keeps only its first 1000.
            foreach (var warning in Warnings.Take(50))
            {
                w.BeginObject(null)
                    .Value("code", warning.Code)
                    .Value("message", warning.Message.Length > 1000 ? warning.Message.Substring(0, 1000) : warning.Message)
                    .BeginArray("sheetNumbers");
                // A warning's sheet numbers are written in full, with no cap on their count.
                foreach (var number in warning.SheetNumbers) w.Item(number);
                w.EndArray().EndObject();
            }
            w.EndArray();

            w.BeginArray("sheets");
            foreach (var sheet in Sheets)
            {
                w.BeginObject(null)
                    .Value("sheetNumber", sheet.SheetNumber)
                    .Value("sheetName", sheet.SheetName)
                    .Value("sheetUniqueId", sheet.SheetUniqueId)
                    .Value("rev", sheet.RevisionCode)
                    .BeginObject("pdf")
                        .Value("filename", sheet.PdfFileName).Value("sha256", sheet.PdfSha256).Value("bytes", sheet.PdfBytes)
                    .EndObject();
                // When there is no DWG, dwg is written as an explicit null rather than left out,
                // so each sheet object has the same keys.
                if (sheet.HasDwg)
                    w.BeginObject("dwg")
                        .Value("filename", sheet.DwgFileName).Value("sha256", sheet.DwgSha256).Value("bytes", sheet.DwgBytes)
                    .EndObject();
                else w.Value("dwg", (string)null);
                w.EndObject();
            }
            w.EndArray().EndObject();
            // The closing newline makes the file end on a line break.
            return w.ToString() + "\n";
        }

        /// <summary>
        /// Streams the file through SHA-256 and returns the 32-byte digest as 64 lowercase hex
        /// digits, with BitConverter's hyphens removed. For example, bytes 0xAB 0x01 become ab01.
        /// </summary>
        public static string Sha256Of(string path)
        {
            using (var sha = SHA256.Create())
            using (var file = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
        }
    }

    public sealed class ManifestSheet
    {
        public string SheetNumber { get; set; } = "";
        public string SheetName { get; set; } = "";
        public string SheetUniqueId { get; set; } = "";
        public string RevisionCode { get; set; } = "";
        public string PdfFileName { get; set; } = "";
        public string PdfSha256 { get; set; } = "";
        public long PdfBytes { get; set; }
        public string DwgFileName { get; set; }
        public string DwgSha256 { get; set; }
        public long DwgBytes { get; set; }
        /// <summary>
        /// Needs both DwgFileName and DwgSha256. A DWG name with no hash counts as no DWG, so the
        /// copy and publish steps leave that file out.
        /// </summary>
        public bool HasDwg => DwgFileName != null && DwgSha256 != null;

        /// <summary>
        /// Text for display: the PDF name, with two spaces and "+ DWG" added when a DWG goes with
        /// it.
        /// </summary>
        public string FileNames => HasDwg ? PdfFileName + "  + DWG" : PdfFileName;
    }

    public sealed class IssueResult
    {
        /// <summary>
        /// The setters are private, so a result can only be made through Success or Failure. The
        /// copy fields below can still be set afterwards.
        /// </summary>
        public bool Succeeded { get; private set; }
        public string Error { get; private set; }
        public IssueManifest Manifest { get; private set; }
        public string OutputFolder { get; private set; }

        /// <summary>
        /// The extra copy, if one was asked for and it worked. Null otherwise; a copy that was asked for
        /// and failed leaves its message in <see cref="CopyError"/>.
        /// </summary>
        public string CopyFolder { get; set; }
        public string CopyError { get; set; }

        /// <summary>
        /// Set when a requested copy failed and a retained copy of the finished export is waiting to be
        /// moved. Null when there is nothing to retry.
        /// </summary>
        public string CopyRetainedFolder { get; set; }

        /// <summary>
        /// Success leaves Error null, and Failure leaves Manifest and OutputFolder null.
        /// </summary>
        public static IssueResult Success(IssueManifest manifest, string outputFolder)
            => new IssueResult { Succeeded = true, Manifest = manifest, OutputFolder = outputFolder };

        public static IssueResult Failure(string error) => new IssueResult { Succeeded = false, Error = error };
    }

    public sealed class IssueAbortedException : Exception
    {
        public IssueAbortedException(string message) : base(message)
        {
        }
    }

    /// <summary>One sheet of one issue, as recorded in the index of issued sheets.</summary>
    public sealed class IssuedSheetRecord
    {
        /// <summary>
        /// LocalOutbox.ForProject fills this from the first six columns of the index. It does not
        /// set ServerIssueId or ModelCentralPath.
        /// </summary>
        public string ProjectKey { get; set; } = "";
        public string SheetNumber { get; set; } = "";
        public string RevisionCode { get; set; } = "";
        public string RevisionUniqueId { get; set; } = "";
        public string IssueId { get; set; } = "";
        /// <summary>
        /// Stays at DateTime's default value when the index's timestamp text cannot be parsed.
        /// </summary>
        public DateTime IssuedUtc { get; set; }
        public string ServerIssueId { get; set; }
        public string ModelCentralPath { get; set; }
    }
}
