/*
 * Checks how issue summaries from the server are sorted against the open model. Approved issues
 * become revisions to mark issued, returned issues can be resubmitted, and issues whose revision
 * has gone from the model are reported. It also covers the text built from a reviewer's feedback.
 * Issue builds summaries that by default belong to this model's path and require review.
 */
using LanviMex.Core.Issues;
using LanviMex.Core.Review;
using LanviMex.Core.Server;
using Xunit;

namespace LanviMex.Tests;

public class ReviewCheckTests
{
    static IssueSummaryDto Issue(string id, string state, string revision, string path = @"C:\M.rvt", bool review = true) => new()
    {
        Id = id, State = state, ReviewRequired = review, Submission = 1, IssueReason = "For tender",
        Revision = new IssueRevisionDto { UniqueId = revision, Description = revision },
        Model = new IssueModelDto { Title = "M", Path = path },
        Sheets = { new IssueSheetDto { SheetNumber = "A-101" } },
    };

    [Fact]
    public void Sorts_issues_into_approved_returned_and_lost()
    {
        var model = new ModelSnapshot
        {
            Title = "M", PathName = @"C:\M.rvt",
            Revisions =
            {
                new RevisionInfo { Id = 1, UniqueId = "a" }, new RevisionInfo { Id = 2, UniqueId = "b" },
                new RevisionInfo { Id = 3, UniqueId = "c" }, new RevisionInfo { Id = 4, UniqueId = "d", Issued = true },
            },
        };
        // Although still uploading, a second submission whose latest review asks for changes
        // counts as returned.
        var stalled = Issue("5", "uploading", "c");
        stalled.Submission = 2;
        stalled.LatestReview = new ReviewDto { Decision = "changes_requested" };
        // Only issue 1 approves a revision that is still open. Issue 8 belongs to another model
        // path, and issues 9 and 10 need no review, so none of the three is sorted anywhere.
        var check = ReviewCheck.For(model, new[]
        {
            Issue("1", "issued", "a"), Issue("2", "issued", "b"), Issue("3", "pending_review", "b"),
            Issue("4", "rejected", "c"), stalled, Issue("6", "issued", "d"),
            Issue("7", "pending_review", "gone"), Issue("8", "rejected", "gone", path: @"C:\Other.rvt"),
            Issue("9", "issued", "x", review: false), Issue("10", "rejected", "a", review: false),
        });

        // Revision b still has an issue with the reviewer, and d is already issued.
        Assert.Equal("a", Assert.Single(check.ToMarkIssued).Revision.UniqueId);
        Assert.Equal(new[] { "4", "5" }, check.Returned.Select(r => r.Issue.Id));
        Assert.Equal("7", Assert.Single(check.NotInModel).Id);
        Assert.False(check.IsEmpty);
        // An approval for a revision that is already issued leaves nothing to act on.
        Assert.True(ReviewCheck.For(model, new[] { Issue("1", "issued", "d") }).IsEmpty);

        // A resubmission points back at the returned issue's server id and keeps its sheets.
        var resubmission = ReviewCheck.ResubmissionFor(check.Returned[0]);
        Assert.Equal("4", resubmission.ServerIssueId);
        Assert.Equal(new[] { "A-101" }, resubmission.SheetNumbers);
    }

    [Fact]
    public void Feedback_names_the_reviewer_and_each_sheet_comment()
    {
        var issue = Issue("1", "rejected", "a");
        // Without a latest review, the generic sentence is used.
        Assert.Equal("A reviewer sent this back.", ReviewCheck.Feedback(issue));

        issue.LatestReview = new ReviewDto
        {
            Comment = "Check grids", Reviewer = new PersonDto { Name = "Kim" }, DecidedAt = "not a date",
            SheetComments = new() { new SheetCommentDto { SheetNumber = "A-101", Comment = "Missing tag!" } },
        };
        // A period is added after the overall comment but not after the sheet comment, which ends
        // in "!". The unparseable DecidedAt does not affect the text.
        Assert.Equal("Kim sent this back: Check grids. A-101: Missing tag!", ReviewCheck.Feedback(issue));

        issue.LatestReview = new ReviewDto { Comment = " " };
        // A blank comment with no reviewer falls back to the generic sentence.
        Assert.Equal("A reviewer sent this back.", ReviewCheck.Feedback(issue));
    }
}
