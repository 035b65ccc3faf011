using System.Collections.Generic;

namespace LanviMex.Core.Wizard
{
    public sealed class WizardOptions
    {
        public List<string> ReasonsForIssue { get; set; } = new List<string>
        {
            "For information",
            "For coordination",
            "For review",
            "For approval",
            "For tender",
            "For construction"
        };

        public string FileNameTemplate { get; set; } = Naming.FileNameTemplate.Default;

        public bool ExportDwg { get; set; }
        public string DwgExportSetup { get; set; } = "";

        public string DestinationDescription { get; set; } = "";

        // Set when the issue resubmits an earlier one at the same revision. The wizard then opens
        // with that issue's revision, sheets and reason already chosen.
        public Resubmission Resubmission { get; set; }
    }

    public sealed class Resubmission
    {
        /// <summary>
        /// Defaults are empty rather than null so StartFrom can read IssueReason.Length and build a
        /// set from SheetNumbers directly.
        /// </summary>
        public string ServerIssueId { get; set; } = "";
        public string RevisionUniqueId { get; set; } = "";
        public List<string> SheetNumbers { get; set; } = new List<string>();
        public string IssueReason { get; set; } = "";
        public string Feedback { get; set; } = "";
    }
}
