using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LanviMex.Core.Issues;
using LanviMex.Core.Server;

namespace LanviMex.Core.Review
{
    /// <summary>
    /// One revision the review approved and Revit has not agreed with, along with
    /// the issues that revision carries.
    /// </summary>
    public sealed class ApprovedRevision
    {
        public ApprovedRevision(RevisionInfo revision, List<IssueSummaryDto> issues)
        {
            Revision = revision;
            Issues = issues;
        }

        public RevisionInfo Revision { get; }
        public List<IssueSummaryDto> Issues { get; }
    }

    /// <summary>
    /// A rejected issue whose revision is still in the model, matched back to the
    /// local revision it reissues.
    /// </summary>
    public sealed class ReturnedIssue
    {
        public ReturnedIssue(IssueSummaryDto issue, RevisionInfo revision)
        {
            Issue = issue;
            Revision = revision;
        }

        public IssueSummaryDto Issue { get; }
        public RevisionInfo Revision { get; }
    }

    /// <summary>
    /// Compares the review's outcomes with the watched model. What the review approved
    /// and is still in the model is to be marked issued; what the review rejected is
    /// sent back, with the reviewer's sheet comments, for the person to resubmit.
    /// Anything neither settled yet is left alone.
    /// </summary>
    public sealed class ReviewCheck
    {
        ReviewCheck(List<ApprovedRevision> toMarkIssued, List<ReturnedIssue> returned,
                    List<IssueSummaryDto> notInModel)
        {
            ToMarkIssued = toMarkIssued;
            Returned = returned;
            NotInModel = notInModel;
        }

        /// <summary>Approved, still in the model, and not yet marked issued.</summary>
        public List<ApprovedRevision> ToMarkIssued { get; }

        /// <summary>Rejected, still in the model, and back with us for another try.</summary>
        public List<ReturnedIssue> Returned { get; }

        /// <summary>
        /// Open issues for this model whose revision is not in it any longer. Left as
        /// they are, but reported, so nothing goes quiet.
        /// </summary>
        public List<IssueSummaryDto> NotInModel { get; }

        public bool IsEmpty => ToMarkIssued.Count == 0 && Returned.Count == 0 && NotInModel.Count == 0;

        /// <summary>
        /// An issue in any of these states keeps its revision from being marked issued.
        /// </summary>
        static bool IsOpen(IssueSummaryDto i) =>
            i.State == "pending_review" || i.State == "rejected" || IsStalledResubmission(i);

        /// <summary>
        /// A resubmission that is still uploading but whose latest review sent it back
        /// ("changes_requested") is treated as rejected. It is not treated as in flight.
        /// </summary>
        static bool IsStalledResubmission(IssueSummaryDto i) =>
            i.State == "uploading" && i.Submission > 1 &&
            i.LatestReview?.Decision == "changes_requested";

        public static ReviewCheck For(ModelSnapshot model, IEnumerable<IssueSummaryDto> issues)
        {
            // Issues that need no review never take part in any of the three lists.
            var reviewable = issues.Where(i => i.ReviewRequired).ToList();

            // The lookup is by revision UniqueId and returns null when the model no longer has
            // that revision.
            RevisionInfo MatchingRevision(IssueSummaryDto i) =>
                model.Revisions.FirstOrDefault(r => r.UniqueId == i.Revision.UniqueId);

            var toMark = new List<ApprovedRevision>();
            // Several issues can carry one revision, so they are grouped and the revision is
            // looked up once per group.
            foreach (var group in reviewable.Where(i => i.State == "issued")
                                            .GroupBy(i => i.Revision.UniqueId))
            {
                var revision = MatchingRevision(group.First());
                // Revisions that are gone or already issued are skipped, so running the check
                // again repeats nothing.
                if (revision == null || revision.Issued) continue;
                // One approved issue is not enough. If rev A has one issued issue and one still
                // pending_review, rev A waits.
                if (reviewable.Any(i => i.Revision.UniqueId == group.Key && IsOpen(i))) continue;

                toMark.Add(new ApprovedRevision(revision, group.ToList()));
            }

            // Rejected also covers a resubmission still uploading after a rejected review.
            bool RejectedOrResubmitted(IssueSummaryDto i) =>
                i.State == "rejected" || IsStalledResubmission(i);

            // Returned issues whose revision has left the model are dropped here. Rejected ones
            // among them can still show under NotInModel.
            var returned = reviewable.Where(RejectedOrResubmitted)
                                     .Select(i => new { Issue = i, Revision = MatchingRevision(i) })
                                     .Where(x => x.Revision != null)
                                     .Select(x => new ReturnedIssue(x.Issue, x.Revision))
                                     .ToList();

            // Nothing in this model to be orphaned if the model is not the one the
            // issue is about.
            var notInModel = reviewable
                .Where(i => (i.State == "pending_review" || i.State == "rejected")
                            && MatchingRevision(i) == null
                            && FromThisModel(model, i))
                .ToList();

            // Each of the three lists can be empty. IsEmpty is true only when all three are.
            return new ReviewCheck(toMark, returned, notInModel);
        }

        /// <summary>
        /// Whether an issue belongs to the model it is being checked against. Matched
        /// on the path first; the title is used only when the path cannot say otherwise.
        /// </summary>
        static bool FromThisModel(ModelSnapshot model, IssueSummaryDto issue)
        {
            static bool Same(string candidate, string value) =>
                candidate.Length > 0 && string.Equals(candidate, value.Trim(), StringComparison.OrdinalIgnoreCase);

            // An issue with no model details is never attributed to this model.
            if (issue.Model == null) return false;

            var path = issue.Model.Path.Trim();
            if (Same(path, model.PathName) || Same(path, model.CentralPath)) return true;

            // Only fall back to the title when this machine has no path to say otherwise.
            if (path.Length > 0 && model.CentralPath.Length == 0) return false;

            // The title is reached only when the issue has no path, or when the model has a
            // central path that the issue path did not match.
            return Same(issue.Model.Title.Trim(), model.Title);
        }

        /// <summary>What the reviewer said, ready to show in the wizard.</summary>
        public static string Feedback(IssueSummaryDto issue)
        {
            var review = issue.LatestReview;
            if (review == null) return "A reviewer sent this back.";

            // A missing or empty name reads as "A reviewer".
            string who = review.Reviewer?.Name is { Length: > 0 } name ? name : "A reviewer";
            // DecidedAt is parsed as invariant, moved to UTC, then shown as a local short date. A
            // missing or unreadable value just drops the date.
            string when = DateTime.TryParse(review.DecidedAt, CultureInfo.InvariantCulture,
                                            DateTimeStyles.AdjustToUniversal, out var decided)
                ? " on " + decided.ToLocalTime().ToString("d", CultureInfo.CurrentCulture)
                : "";

            var parts = new List<string>();
            // The general comment comes first, then each sheet comment with its number. For
            // example: "A reviewer sent this back: Check grids. A101: Missing tag."
            if (review.Comment.Trim().Length > 0) parts.Add(Sentence(review.Comment.Trim()));
            foreach (var c in review.SheetComments ?? new List<SheetCommentDto>())
                parts.Add(c.SheetNumber + ": " + Sentence(c.Comment.Trim()));

            return who + " sent this back" + when + (parts.Count == 0 ? "." : ": " + string.Join(" ", parts));
        }

        /// <summary>A wizard resubmission for a returned issue.</summary>
        public static Wizard.Resubmission ResubmissionFor(ReturnedIssue returned) => new Wizard.Resubmission
        {
            ServerIssueId = returned.Issue.Id,
            RevisionUniqueId = returned.Revision.UniqueId,
            SheetNumbers = returned.Issue.Sheets.Select(s => s.SheetNumber).ToList(),
            IssueReason = returned.Issue.IssueReason,
            Feedback = Feedback(returned.Issue)
        };

        /// <summary>
        /// A full stop is added unless the text already ends in . ! or ?, so "Fix tag" becomes "Fix
        /// tag.". Empty text stays empty.
        /// </summary>
        static string Sentence(string text) =>
            text.Length == 0 || ".!?".IndexOf(text[text.Length - 1]) >= 0 ? text : text + ".";
    }
}
