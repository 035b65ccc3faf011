/*
 * Exercises the preflight checks that run before an issue and report problems keyed by a check
 * code. Each test builds a small model snapshot, an issue plan and, where needed, a history of
 * earlier issued sheets, then asserts which codes appear, their severity, the sheets they name and
 * their messages. The shared model gives one sheet for each blocking case, so a single plan can
 * set off several checks at once.
 */
using LanviMex.Core.Issues;
using Xunit;

namespace LanviMex.Tests;

public class PreflightTests
{
    // A-101 carries revision 1 as "B"; A-102 is a placeholder; A-103 is checked out by Ann;
    // A-104 has a cloud of revision 1 but is not chosen below.
    static ModelSnapshot Model() => new()
    {
        ProjectNumber = "1042",
        Revisions = { new RevisionInfo { Id = 1, Code = "B", Description = "Tender", OwnedByOtherUser = "Bob" } },
        Sheets =
        {
            new SheetInfo { Id = 101, Number = "A-101", Name = "Plan", RevisionIds = { 1 }, RevisionCodes = { [1] = "B" }, OwnedByOtherUser = "Ann" },
            new SheetInfo { Id = 102, Number = "A-102", Name = "Plan", IsPlaceholder = true },
            new SheetInfo { Id = 103, Number = "A-103", Name = "Section", OwnedByOtherUser = "Ann" },
            new SheetInfo { Id = 104, Number = "A-104", Name = "Detail", CloudRevisionIds = { 1 } },
        },
        SheetSets = { new SheetSetInfo { Name = "Tender set" } },
        DwgExportSetups = { "Layers AIA" },
    };

    /// <summary>
    /// Defaults to a fresh sample model and an empty history, and passes rules through as null when
    /// none are given. Results are keyed by code, and ToDictionary throws on a repeated key, so
    /// every run here also asserts that each code appears at most once.
    /// </summary>
    static Dictionary<string, CheckResult> Run(IssuePlan plan, ModelSnapshot? model = null,
        IReadOnlyList<IssuedSheetRecord>? history = null, PreflightRules? rules = null) =>
        Preflight.Run(model ?? Model(), plan, history ?? Array.Empty<IssuedSheetRecord>(), rules!).ToDictionary(r => r.Code);

    [Fact]
    public void Sheets_and_revision_that_cannot_be_changed_block()
    {
        // Sheet 999 is not in the model, so this plan yields both sheet-missing and the per-sheet
        // checks for the other three sheets.
        var results = Run(new IssuePlan { SheetIds = { 101, 102, 103, 999 }, ExistingRevisionId = 1 });

        Assert.Equal(new[] { "A-102" }, results["placeholder"].SheetNumbers);
        Assert.True(results.ContainsKey("sheet-missing"));
        // A-101 already carries the revision, so its checkout does not matter.
        Assert.Equal(new[] { "A-103" }, results["sheet-checked-out"].SheetNumbers);
        // MarkRevisionIssued keeps its default here, so the revision's checkout by Bob counts and
        // the message names him.
        Assert.Contains("Bob", results["revision-checked-out"].Message);
        // A-104 has a cloud for revision 1 but is left out of the plan, so it gets a warning
        // rather than a block.
        Assert.Equal(new[] { "A-104" }, results["clouds-left-out"].SheetNumbers);
        Assert.Equal(CheckSeverity.Warning, results["clouds-left-out"].Severity);
        Assert.All(results.Values.Where(r => r.Code != "clouds-left-out"), r => Assert.Equal(CheckSeverity.Block, r.Severity));

        // Not marking the revision issued leaves its checkout alone.
        Assert.DoesNotContain("revision-checked-out", Run(new IssuePlan { SheetIds = { 104 }, ExistingRevisionId = 1, MarkRevisionIssued = false }).Keys);
        // A plan with no sheets at all reports no-sheets.
        Assert.True(Run(new IssuePlan()).ContainsKey("no-sheets"));
        // Revision 7 does not exist in the model.
        Assert.True(Run(new IssuePlan { SheetIds = { 104 }, ExistingRevisionId = 7 }).ContainsKey("revision-missing"));
        // A description made only of whitespace counts as missing.
        Assert.True(Run(new IssuePlan { SheetIds = { 104 }, NewRevision = new NewRevisionSpec { Description = " " } }).ContainsKey("no-description"));
    }

    [Fact]
    public void Repeat_of_an_earlier_issue_blocks_unless_it_is_this_issue_or_the_one_resubmitted()
    {
        // The first record differs from A-101 and B only in case and still matches. The second has
        // the plan's own IssueId, so it is not counted as a repeat.
        var history = new[]
        {
            new IssuedSheetRecord { SheetNumber = "a-101", RevisionCode = "b", IssueId = "old", ServerIssueId = "srv-1" },
            new IssuedSheetRecord { SheetNumber = "A-104", RevisionCode = "B", IssueId = "this" },
        };
        var plan = new IssuePlan { IssueId = "this", SheetIds = { 101, 104 }, ExistingRevisionId = 1, MarkRevisionIssued = false };

        var repeat = Run(plan, history: history)["already-issued"];
        Assert.Equal("Already issued at the same revision code: A-101 rev B.", repeat.Message);
        Assert.Equal(new[] { "A-101" }, repeat.SheetNumbers);

        // The first record's ServerIssueId now equals ResubmitOf, so it is excused as well.
        plan.ResubmitOf = "srv-1";
        Assert.DoesNotContain("already-issued", Run(plan, history: history).Keys);

        // Per-sheet numbering: a sheet not yet carrying the revision has no code to compare.
        var perSheet = Model();
        // A-104 has no entry in RevisionCodes, so under per-sheet numbering there is no code to
        // match against the history.
        perSheet.PerSheetNumbering = true;
        var later = new[] { new IssuedSheetRecord { SheetNumber = "A-104", RevisionCode = "B", IssueId = "old" } };
        Assert.DoesNotContain("already-issued", Run(new IssuePlan { SheetIds = { 104 }, ExistingRevisionId = 1 }, perSheet, later).Keys);
        // With project-wide numbering, the code comes from the revision itself ("B") and matches
        // the record.
        Assert.Contains("already-issued", Run(new IssuePlan { SheetIds = { 104 }, ExistingRevisionId = 1 }, history: later).Keys);
    }

    [Fact]
    public void File_names_dwg_setup_and_sheet_set_name_are_checked()
    {
        Assert.Contains("Unknown token {Phase}", Run(new IssuePlan { SheetIds = { 104 }, ExistingRevisionId = 1, FileNameTemplate = "{Phase}" })["file-name-template"].Message);

        var model = Model();
        // "DETAIL" and "Detail" yield the same {SheetName} file name once case is ignored, so both
        // sheets clash.
        model.Sheets.Add(new SheetInfo { Id = 105, Number = "A-105", Name = "DETAIL" });
        var plan = new IssuePlan
        {
            SheetIds = { 104, 105 }, NewRevision = new NewRevisionSpec { Description = "Tender" },
            FileNameTemplate = "{SheetName}", ExportDwg = true, DwgExportSetup = "Missing", NewSheetSetName = " tender SET ",
        };
        var results = Run(plan, model);
        Assert.Equal(new[] { "A-104", "A-105" }, results["file-name-clash"].SheetNumbers);
        Assert.Contains("Missing", results["dwg-setup-missing"].Message);
        Assert.True(results.ContainsKey("sheet-set-exists"));

        plan.FileNameTemplate = "{SheetNumber}";
        plan.DwgExportSetup = "Layers AIA";
        plan.NewSheetSetName = "Issue 3";
        // With a unique template, a known setup and a new set name, nothing is reported. A-104 is
        // now in the plan, so no clouds are left out.
        Assert.Empty(Run(plan, model));
    }

    [Fact]
    public void Project_rules_require_fields_and_warn_of_odd_numbers()
    {
        var model = Model();
        // Sheets[3] is A-104. A blank value fails the required-field rule, and "Checked By" is
        // absent.
        model.Sheets[3].Fields["Drawn By"] = " ";
        // The lowercase key still satisfies "Drawn By". The four digits in A-1050 do not fit the
        // three "#" of the pattern.
        model.Sheets.Add(new SheetInfo { Id = 105, Number = "A-1050", Fields = { ["drawn by"] = "JS", ["Checked By"] = "KL" } });
        var rules = new PreflightRules { RequiredSheetFields = { "Drawn By", "Checked By" }, SheetNumberPatterns = { "A-###" } };
        var plan = new IssuePlan { SheetIds = { 104, 105 }, NewRevision = new NewRevisionSpec { Description = "Tender" } };

        var results = Run(plan, model, rules: rules);
        Assert.Equal(new[] { "A-104" }, results["missing-field"].SheetNumbers);
        // Missing fields are listed in the order the rules give them.
        Assert.Contains("A-104 (Drawn By, Checked By)", results["missing-field"].Message);
        Assert.Equal(CheckSeverity.Warning, results["number-pattern"].Severity);
        Assert.Equal(new[] { "A-1050" }, results["number-pattern"].SheetNumbers);

        // A local folder has no project rules.
        Assert.Empty(Run(plan, model));
    }
}
