/*
 * Describes what an issue is asked to do: the sheets, an existing or new revision, names and file
 * naming, DWG options, an optional transmittal and copy folder, and warnings already raised.
 */
using System;
using System.Collections.Generic;

namespace LanviMex.Core.Issues
{
    /// <summary>What the engineer has asked an issue to do.</summary>
    public sealed class IssuePlan
    {
        /// <summary>
        /// Defaults to a new 32-character hex GUID, the same form as IssueManifest.IssueId.
        /// </summary>
        public string IssueId { get; set; } = Guid.NewGuid().ToString("N");
        public List<long> SheetIds { get; set; } = new List<long>();
        public long? ExistingRevisionId { get; set; }
        public NewRevisionSpec NewRevision { get; set; }
        public string NewSheetSetName { get; set; }
        public string ReasonForIssue { get; set; } = "";
        public string Notes { get; set; } = "";
        public string FileNameTemplate { get; set; } = Naming.FileNameTemplate.Default;
        /// <summary>
        /// Defaults to true, so the revision is marked issued unless the caller turns this off.
        /// </summary>
        public bool MarkRevisionIssued { get; set; } = true;
        public bool ExportDwg { get; set; }
        public string DwgExportSetup { get; set; }
        public TransmittalRequest Transmittal { get; set; }
        public string ResubmitOf { get; set; }
        public string CopyFolder { get; set; }
        public List<CheckResult> Warnings { get; set; } = new List<CheckResult>();
    }

    /// <summary>A revision to be created as part of an issue.</summary>
    public sealed class NewRevisionSpec
    {
        public long? SequenceId { get; set; }
        public string Description { get; set; } = "";
        public string Date { get; set; } = "";
    }
}
