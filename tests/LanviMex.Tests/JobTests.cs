/*
 * These tests run the add-in's jobs end to end, through IssueDrawingsCommand, ReviewStatusCommand,
 * ReviewSync, RevitIssueExecutor and the wizard's view models. A Harness from Start supplies what
 * they share: the Revit application and document, a test server, a temp folder, captured output
 * and the list of locations opened. Most tests walk the wizard with Next, from the project step
 * through revision, sheets, details and checks to the issue step. They set each step's fields and
 * check its hints, summaries and whether NextCommand may run. Server jobs first grant seats and
 * choose a project. J12 and J13 share Reviewed, which issues three times and posts reviewer
 * decisions.
 */
using System.Net.Http.Headers;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using LanviMex.Core.Issues;
using LanviMex.Core.Server;
using LanviMex.Core.Wizard;
using LanviMex.Revit;
using Xunit;
using static LanviMex.Tests.Harness;

namespace LanviMex.Tests;

/// <summary>One short test a job of JOBS.md, through the add-in's commands and the wizard built as OpenWizard builds it.</summary>
public class JobTests
{
    [Fact]
    public async Task J2_Issue_drawings_wants_a_project_model()
    {
        await using var h = await Start();
        var message = "";
        // The first run uses an application with no document activated.
        Assert.Equal(Result.Cancelled, new IssueDrawingsCommand().Execute(new ExternalCommandData(new UIApplication(h.App)), ref message, new ElementSet()));
        File.WriteAllText(h.Temp.Path("family.json"), "{ \"familyDocument\": true }");
        var family = new UIApplication(h.App);
        family.OpenAndActivateDocument(h.Temp.Path("family.json"));
        Assert.Equal(Result.Cancelled, new IssueDrawingsCommand().Execute(new ExternalCommandData(family), ref message, new ElementSet()));
        // Splitting on the message gives one more piece than it has occurrences, so Length - 1
        // equal to 2 means the message was printed once for each cancelled run.
        Assert.Equal(2, h.Out.ToString().Split("Open a project model to issue drawings.").Length - 1);
    }

    [Fact]
    public async Task J3_Project_step_signs_in_through_the_browser_and_lists_what_the_user_may_issue_to()
    {
        await using var h = await Start();
        var wizard = h.Wizard();
        var step = wizard.Project;
        // The step reads stored sign-in and binding asynchronously, so nothing is asserted before
        // Initialised completes.
        await step.Initialised;
        // Nothing stored and no binding: the local folder is the default, and needs nothing more.
        Assert.True(step.UseLocal && wizard.NextCommand.CanExecute(null));
        Assert.Null(step.BindingNote);

        step.UseServer = true;
        await Until(() => !step.IsBusy);
        Assert.Equal("Sign in to LanviMex, or save to a local folder instead.", step.Hint);
        step.SignInCommand.Execute(null);
        await Until(() => step.IsSignedIn && !step.IsBusy);
        Assert.Equal("Alex Morgan (alex.morgan@northgate-architects.example)", step.SignedInAs);
        Assert.Equal(new[] { "org-1", "org-2" }, step.Organisations.Select(o => o.Id));
        step.SelectedOrganisation = step.Organisations[0];
        // Choosing an organisation loads its projects in the background; org-1 has two.
        await Until(() => step.Projects.Count == 2 && !step.IsBusy);
        // The organisation's trial has ended, so nothing can be issued there.
        Assert.StartsWith("Northgate Architects's LanviMex trial has ended", step.SeatWarning);
        Assert.Equal("You cannot issue in this organisation yet.", step.Hint);
        // No GrantSeats call here, so org-1's trial stays ended and Next is blocked.
        Assert.False(wizard.NextCommand.CanExecute(null));

        // The organisation changed while its projects are still on their way: the first load's
        // answer neither fills the list nor ends the busy state of the load that replaced it.
        using var heldSession = new ServerSession(h.Server.Url, new WindowsCredentialStore("LanviMex"), _ => { });
        var held = new HeldProjects(heldSession);
        var switching = new WizardViewModel(RevitModelReader.Read(h.Doc), new LocalOutbox(h.Temp.Path("out")), null!, null, null, held).Project;
        await switching.Initialised;
        var settled = 0;
        // A change of Hint is taken as the sign that a project load has settled.
        switching.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(switching.Hint)) settled++; };
        switching.SelectedOrganisation = switching.Organisations[0];
        switching.SelectedOrganisation = switching.Organisations[1];
        var before = settled;
        held.Release("org-1");
        await Until(() => settled > before);
        // The stale org-1 answer changed the Hint, yet the step must stay busy with an empty list
        // until org-2's own answer arrives.
        Assert.True(switching.IsBusy);
        Assert.Empty(switching.Projects);
        held.Release("org-2");
        await Until(() => !switching.IsBusy);
        Assert.Equal(new[] { "proj-2210" }, switching.Projects.Select(p => p.Id));

        // The sign-in is kept: the wizard opens on the server next time, signed in.
        var again = h.Wizard();
        await again.Project.Initialised;
        Assert.True(again.Project.UseServer && again.Project.IsSignedIn);
        again.Project.SignOutCommand.Execute(null);
        Assert.False(again.Project.IsSignedIn);
        // After sign-out, a new wizard opens on the local folder again.
        Assert.False(h.Wizard().Project.UseServer);

        // A browser that never comes back: the person cancels.
        using var session = new ServerSession(h.Server.Url, new WindowsCredentialStore("LanviMex"), _ => { });
        // This session's callback opens nothing, so the browser never answers and the sign-in only
        // waits.
        var waiting = new WizardViewModel(RevitModelReader.Read(h.Doc), new LocalOutbox(h.Temp.Path("out")), null!, null, null, session).Project;
        waiting.UseServer = true;
        await Until(() => !waiting.IsBusy);
        waiting.SignInCommand.Execute(null);
        // Cancel becomes available only once the attempt is under way, so the test waits for it
        // before cancelling.
        await Until(() => waiting.CancelSignInCommand.CanExecute(null));
        waiting.CancelSignInCommand.Execute(null);
        await Until(() => !waiting.IsBusy);
        Assert.Equal("Sign-in was cancelled or timed out.", waiting.Error);
    }

    [Fact]
    public async Task J4_Profiles_are_saved_chosen_and_deleted_on_the_project()
    {
        await using var h = await Start();
        // Granting seats lifts the ended trial, so org-1 can be issued to.
        h.Server.GrantSeats("org-1");
        var wizard = h.Wizard();
        await ChooseProject(wizard, "org-1", "proj-1042");
        Assert.Empty(wizard.Project.Profiles.All);
        Next(wizard);
        wizard.Revision.CreateNew = true;
        wizard.Revision.NewDescription = "Stage 3";
        Next(wizard);
        // The model holds a single sheet set, and adding it selects its sheets.
        wizard.Sheets.SelectedSheetSet = wizard.Sheets.SheetSets.Single();
        wizard.Sheets.AddSheetSetCommand.Execute(null);
        Next(wizard);
        await wizard.Details.SetupLoaded;
        wizard.Details.SelectedReason = "For construction";
        Next(wizard);
        wizard.SaveProfile.Name = "Stage 3 set";
        Assert.Equal("Save profile", wizard.SaveProfile.SaveLabel);
        wizard.SaveProfile.SaveCommand.Execute(null);
        await Until(() => wizard.SaveProfile.Status != null);
        Assert.Equal("Saved as the profile \"Stage 3 set\".", wizard.SaveProfile.Status);
        // Once saved, the wizard knows the profile, so the button now updates it rather than
        // saving a new one.
        Assert.Equal("Update profile", wizard.SaveProfile.SaveLabel);

        // Chosen in a later wizard, the profile fills in the revision, the sheets and the details.
        var later = h.Wizard();
        await ChooseProject(later, "org-1", "proj-1042");
        // Choosing the profile alone fills the later steps; the three Next calls below pass over
        // them without setting anything.
        later.Project.Profiles.Selected = Assert.Single(later.Project.Profiles.All);
        Assert.Equal("Stage 3", later.Revision.NewDescription);
        Assert.Equal(new[] { "A-101", "A-102", "A-103" }, later.Sheets.SelectedSheets.Select(s => s.Number));
        Next(later); Next(later); Next(later);
        await later.Details.SetupLoaded;
        Assert.Equal("For construction", later.Details.SelectedReason);
        Assert.Equal("Dana Lee", Assert.Single(later.Details.Recipients.BuildRequest()!.Recipients).Name);

        later.Project.Profiles.DeleteCommand.Execute(null);
        // Deleting runs against the server, so the test waits for the list to empty and the busy
        // state to clear.
        await Until(() => later.Project.Profiles.All.Count == 0 && !later.Project.Profiles.IsBusy);
        Assert.Null(later.Project.Profiles.Error);
    }

    [Fact]
    public async Task J5_Revision_step_offers_the_open_revision_or_a_new_one()
    {
        await using var h = await Start();
        var wizard = h.Wizard();
        // A single Next moves from the project step to the revision step.
        Next(wizard);
        var revision = wizard.Revision;
        Assert.False(revision.CreateNew);
        // Without a choice of its own, the step offers the model's open revision, shown as code,
        // description and date.
        Assert.Equal("2 - For coordination (2025-04-02)", revision.SelectedRevision!.Label);

        revision.CreateNew = true;
        Assert.Equal("Give the new revision a description.", revision.Hint);
        Assert.False(wizard.NextCommand.CanExecute(null));
        revision.NewDescription = "For tender";
        // The summary names the numbering type of the sequence the new revision will use.
        Assert.Equal("New revision: For tender (Numeric)", revision.Summary);
        Next(wizard);
        Assert.Equal("For tender", wizard.BuildPlan().NewRevision!.Description);
    }

    [Fact]
    public async Task J6_Sheets_step_selects_filters_and_groups_sheets()
    {
        await using var h = await Start();
        var wizard = h.Wizard();
        // Two Next calls reach the sheets step.
        Next(wizard); Next(wizard);
        var sheets = wizard.Sheets;
        var rows = sheets.AllSheets.ToDictionary(r => r.Number);
        // The open revision's sheets come preselected, with what each shows now and will carry.
        Assert.Equal("1 sheet selected", sheets.SelectionSummary);
        // A-101 already shows revision 2, so its code stays 2; A-102 shows 1 now and carries 2
        // once it is issued under revision 2.
        Assert.Equal(("2", "2"), (rows["A-101"].CurrentCode, rows["A-101"].IssueCode));
        Assert.Equal(("1", "2"), (rows["A-102"].CurrentCode, rows["A-102"].IssueCode));
        rows["A-105"].IsSelected = true;
        // A placeholder sheet refuses selection and says why in its note.
        Assert.Equal(("Placeholder", false), (rows["A-105"].Note, rows["A-105"].IsSelected));

        sheets.Filter = "plan";
        sheets.SelectVisibleCommand.Execute(null);
        // SelectVisible selects only the rows the filter "plan" leaves, here A-101 to A-103.
        Assert.Equal(new[] { "A-101", "A-102", "A-103" }, sheets.SelectedSheets.Select(s => s.Number));
        sheets.ClearCommand.Execute(null);
        Assert.Equal("Select at least one sheet.", sheets.Hint);
        sheets.SelectedSheetSet = sheets.SheetSets.Single(s => s.Name == "Plans");
        sheets.AddSheetSetCommand.Execute(null);
        Assert.Equal(3, sheets.SelectedCount);
        sheets.SaveAsSheetSet = true;
        // Saving as a sheet set with no name blocks Next.
        Assert.False(wizard.NextCommand.CanExecute(null));
        sheets.NewSheetSetName = " Tender ";
        Next(wizard);
        // The name is trimmed of its spaces.
        Assert.Equal("Tender", wizard.BuildPlan().NewSheetSetName);
    }

    [Fact]
    public async Task J7_Details_step_names_the_files_and_takes_the_issues_particulars()
    {
        await using var h = await Start();
        var wizard = h.Wizard();
        // Three Next calls reach the details step.
        Next(wizard); Next(wizard); Next(wizard);
        var details = wizard.Details;
        Assert.Equal("Choose a reason for issue.", details.Hint);
        details.SelectedReason = "For tender";
        details.Notes = " Issued early ";
        // The default name joins sheet number and name, with the code the sheet will carry, 2, in
        // brackets.
        Assert.Equal(new[] { "A-101-Ground Floor Plan[2].pdf" }, details.FileNamePreview);
        details.FileNameTemplate = "{SheetNumber}-{Phase}";
        Assert.StartsWith("Unknown token {Phase}", details.TemplateError);
        // An unknown token is reported and blocks Next until the template is fixed.
        Assert.False(wizard.NextCommand.CanExecute(null));
        details.FileNameTemplate = "{ProjectNumber}-{SheetNumber}";
        details.ExportDwg = true;
        details.SelectedDwgSetup = "Standard";
        // With DWG export on, one preview line covers both files; 1042 is the project number.
        Assert.Equal(new[] { "1042-A-101.pdf and .dwg" }, details.FileNamePreview);
        details.MarkRevisionIssued = false;
        // Turning off MarkRevisionIssued also withdraws the copy option.
        Assert.False(details.CopyAvailable);
        Next(wizard);
        var plan = wizard.BuildPlan();
        // The plan carries the trimmed notes and the chosen DWG setup.
        Assert.Equal(("For tender", "Issued early", "Standard", false), (plan.ReasonForIssue, plan.Notes, plan.DwgExportSetup, plan.MarkRevisionIssued));

        // Resubmitting a sent-back issue opens on its revision, sheets and reason, for review.
        var resubmit = h.Wizard(new WizardOptions { Resubmission = new Resubmission
        {
            ServerIssueId = "iss-1", RevisionUniqueId = h.Doc.GetElement(new ElementId(20)).UniqueId,
            SheetNumbers = { "a-102" }, IssueReason = "For comment", Feedback = "Kim sent this back.",
        } });
        // Element 20 is revision 1; the sheet number "a-102" still finds A-102, so the match
        // ignores case.
        Assert.Equal("1 - For comment (2025-03-14) [issued]", resubmit.Revision.SelectedRevision!.Label);
        Assert.Equal("A-102", Assert.Single(resubmit.Sheets.SelectedSheets).Number);
        Assert.Equal(("For comment", true), (resubmit.Details.SelectedReason, resubmit.Details.ReviewRequired));
        Assert.Equal("Resubmitting at the same revision. Kim sent this back.", resubmit.Details.ResubmissionNote);
    }

    [Fact]
    public async Task J8_Recipients_come_from_the_address_book_and_the_reasons_list()
    {
        await using var h = await Start();
        h.Server.GrantSeats("org-1");
        var wizard = h.Wizard();
        await ChooseProject(wizard, "org-1", "proj-1042");
        Next(wizard); Next(wizard); Next(wizard);
        // Reasons, contacts and lists come from the server, so they are read only after
        // SetupLoaded.
        await wizard.Details.SetupLoaded;
        var recipients = wizard.Details.Recipients;
        Assert.Equal(new[] { "For information", "For comment", "For coordination", "For construction" }, wizard.Details.Reasons);
        Assert.Equal(3, recipients.All.Count);
        Assert.Equal(new[] { "Contractor", "Design team" }, recipients.Lists.Select(l => l.Name));

        wizard.Details.SelectedReason = "For coordination";
        // Choosing a reason selects the list tied to it, which holds two people.
        Assert.Equal("Design team", recipients.SelectedList!.Name);
        Assert.Equal("Sends to 2 people when the issue completes.", recipients.Summary);
        recipients.NewName = "Jo Bloggs";
        recipients.NewEmail = "jo@bloggs";
        Assert.Equal("Enter a valid email address.", recipients.NewRecipientError);
        Assert.False(recipients.AddCommand.CanExecute(null));
        recipients.NewEmail = "jo@bloggs.example";
        recipients.AddCommand.Execute(null);
        // A choice the person made is not undone by a later reason.
        wizard.Details.SelectedReason = "For construction";
        // The added person makes three, and the later reason leaves that choice as it was.
        Assert.Equal(3, recipients.SelectedCount);
        // One character over MaxMessage blocks Next.
        recipients.Message = new string('x', RecipientsViewModel.MaxMessage + 1);
        Assert.False(wizard.NextCommand.CanExecute(null));
        recipients.Message = " Please see attached. ";
        var request = recipients.BuildRequest()!;
        // The message is trimmed; IncludeDwg is false because DWG export was never turned on.
        Assert.Equal(("Please see attached.", false), (request.Message, request.IncludeDwg));
        // Two address-book contacts, then the person added by hand, who has no ContactId.
        Assert.Equal(new[] { "contact-1", "contact-2", null }, request.Recipients.Select(r => r.ContactId));
    }

    [Fact]
    public async Task J9_Checks_step_blocks_or_sums_up_the_issue()
    {
        await using var h = await Start();
        var wizard = h.Wizard();
        Next(wizard); Next(wizard);
        wizard.Sheets.SaveAsSheetSet = true;
        // "plans" differs from the existing "Plans" only in case, and the check still counts it as
        // taken.
        wizard.Sheets.NewSheetSetName = "plans";
        Next(wizard);
        wizard.Details.SelectedReason = "For coordination";
        Next(wizard);
        Assert.Equal("sheet-set-exists", Assert.Single(wizard.Checks.Results).Code);
        Assert.Equal("Fix these before issuing.", wizard.Checks.Summary);
        // On the checks step the Next button reads "Issue", but an error disables it.
        Assert.Equal("Issue", wizard.NextLabel);
        Assert.False(wizard.NextCommand.CanExecute(null));

        // Two Back calls return to the sheets step.
        wizard.BackCommand.Execute(null); wizard.BackCommand.Execute(null);
        wizard.Sheets.SaveAsSheetSet = false;
        wizard.Sheets.ClearCommand.Execute(null);
        wizard.Sheets.AllSheets.Single(r => r.Number == "A-102").IsSelected = true;
        Next(wizard); Next(wizard);
        // A-101's cloud of this revision is left out: shown, but the issue may go ahead.
        Assert.Equal(CheckSeverity.Warning, Assert.Single(wizard.Checks.Results).Severity);
        // The summary names the sheet count, reason, revision and destination folder.
        Assert.Equal("Ready to issue 1 sheet for coordination, under 2 - For coordination (2025-04-02), to A folder on this computer: "
            + h.Temp.Path("outbox") + ". Look over the warnings below; they don't stop the issue.", wizard.Checks.Summary);
        Assert.True(wizard.NextCommand.CanExecute(null));
    }

    [Fact]
    public async Task J10_Issue_to_a_local_folder_changes_the_model_and_files_the_packet()
    {
        await using var h = await Start();
        var wizard = h.Wizard();
        Next(wizard);
        wizard.Revision.CreateNew = true;
        wizard.Revision.NewDescription = "For tender";
        Next(wizard);
        wizard.Sheets.SelectedSheetSet = wizard.Sheets.SheetSets.Single();
        wizard.Sheets.AddSheetSetCommand.Execute(null);
        wizard.Sheets.SaveAsSheetSet = true;
        wizard.Sheets.NewSheetSetName = "Tender issue";
        Next(wizard);
        wizard.Details.SelectedReason = "For tender";
        wizard.Details.ExportDwg = true;
        wizard.Details.SelectedDwgSetup = "Standard";
        Next(wizard);
        var stages = new List<string>();
        // Each Stage change is recorded, to check the order of the progress messages.
        wizard.Issue.PropertyChanged += (_, e) => { if (e.PropertyName == "Stage") stages.Add(wizard.Issue.Stage); };
        Next(wizard);

        Assert.True(wizard.Issue.IsSucceeded, wizard.Issue.Error);
        Assert.Equal("3 sheets issued for tender to A folder on this computer: " + h.Temp.Path("outbox") + ".", wizard.Issue.ResultSummary);
        // Stages name each sheet with its place in the run, from 1 of 3 to 3 of 3.
        Assert.Equal(new[] { "Starting", "Preparing the revision", "Exporting A-101 (1 of 3)", "Exporting A-102 (2 of 3)",
            "Exporting A-103 (3 of 3)", "Filing the issue", "Done" }, stages);
        var folder = wizard.Issue.OutputFolder;
        Assert.Equal(7, Directory.GetFiles(folder).Length);
        // The new revision is numbered 3, so 3 is the code in the file name.
        Assert.StartsWith("%PDF", File.ReadAllText(Path.Combine(folder, "A-101-Ground Floor Plan[3].pdf")));
        Assert.Equal(3, new LocalOutbox(h.Temp.Path("outbox")).ForProject("1042").Count);

        var model = RevitModelReader.Read(h.Doc);
        var tender = model.Revisions.Single(r => r.Description == "For tender");
        // The new revision gets code 3 and is marked issued, since MarkRevisionIssued was left on.
        Assert.Equal(("3", true), (tender.Code, tender.Issued));
        Assert.All(model.Sheets.Take(3), s => Assert.Contains(tender.Id, s.RevisionIds));
        // The sheet set saved during the issue holds the three sheets.
        Assert.Equal(3, model.SheetSets.Single(s => s.Name == "Tender issue").SheetIds.Count);

        wizard.Issue.OpenFolderCommand.Execute(null);
        // Opening the folder is recorded by the harness, not carried out.
        Assert.Equal(folder, Assert.Single(h.Opened));
    }

    [Fact]
    public async Task J11_Issue_to_a_LanviMex_project_uploads_sends_and_copies()
    {
        await using var h = await Start();
        h.Server.GrantSeats("org-1");
        var wizard = h.Wizard();
        await ChooseProject(wizard, "org-1", "proj-1042");
        Next(wizard); Next(wizard);
        wizard.Sheets.ClearCommand.Execute(null);
        // Only A-103 and A-104 are selected.
        foreach (var row in wizard.Sheets.AllSheets.Where(r => r.Number is "A-103" or "A-104")) row.IsSelected = true;
        Next(wizard);
        await wizard.Details.SetupLoaded;
        wizard.Details.SelectedReason = "For coordination";
        wizard.Details.CopyToFolder = true;
        var copy = wizard.Details.CopyFolder;
        // The copy folder is the project's shared folder, then today's date and the reason.
        Assert.Equal(@"\\fileserver\Projects\1042 Riverside Depot\Issued\" + DateTime.Today.ToString("yyyy-MM-dd") + " For coordination", copy);
        // The shared folder can't be reached at first (here: a file stands in its way).
        File.WriteAllText(copy, "");
        Next(wizard);
        Next(wizard);

        Assert.True(wizard.Issue.IsSucceeded, wizard.Issue.Error);
        Assert.Equal("2 sheets issued for coordination to LanviMex project 1042 Riverside Depot (Northgate Architects).", wizard.Issue.ResultSummary);
        Assert.Equal("Transmittal TR-001 sent to 2 people.", wizard.Issue.TransmittalNote);
        await wizard.Issue.CopyDone;
        // The copy failed, so the warning names where the files are kept locally.
        Assert.Contains("The files are kept on this computer in", wizard.Issue.CopyWarning);
        File.Delete(copy);
        // With the blocking file gone, a retry copies the files into the folder.
        wizard.Issue.RetryCopyCommand.Execute(null);
        await Until(() => wizard.Issue.CopyFolder != null);
        Assert.Null(wizard.Issue.CopyWarning);
        Assert.Equal(3, Directory.GetFiles(copy).Length);
        // Once the copy has succeeded, there is no kept copy to open.
        Assert.False(wizard.Issue.OpenKeptCommand.CanExecute(null));

        wizard.Issue.OpenFolderCommand.Execute(null);
        // For a server issue the open command opens the project's register page, not a folder.
        Assert.StartsWith(h.Server.Url + "/register/org-1/", Assert.Single(h.Opened));
        Assert.Equal("Open register", wizard.Issue.OpenLabel);
        // The issue writes the binding into the model, so the next wizard names the project.
        var binding = ProjectBindingStorage.Read(h.Doc)!;
        Assert.Equal("proj-1042", binding.ProjectId);
        Assert.Equal("This model issues to 1042 Riverside Depot (Northgate Architects).", h.Wizard().Project.BindingNote);
        using var session = new ServerSession(h.Server.Url, new WindowsCredentialStore("LanviMex"), _ => { });
        // The server holds one issue, issued, with the two sheets.
        var issued = Assert.Single(await session.ProjectIssuesAsync(binding, default));
        Assert.Equal(("issued", 2), (issued.State, issued.Sheets.Count));
    }

    [Fact]
    public async Task J11_Behind_the_trial_check_nothing_is_issued()
    {
        await using var h = await Start();
        var wizard = h.Wizard();
        await ChooseProject(wizard, "org-1", "proj-1042");
        // No seats are granted, so the wizard blocks Next on this project.
        Assert.False(wizard.NextCommand.CanExecute(null));

        // Even past the wizard, the server refuses an unpaid organisation and the model is left as it was.
        var plan = new IssuePlan { SheetIds = { 33 }, NewRevision = new NewRevisionSpec { Description = "Trial" } };
        // The executor is called directly, skipping the wizard's own block.
        var result = new RevitIssueExecutor(h.Doc, "test").Execute(plan, wizard.Project.Destination!, _ => { });
        Assert.Contains("trial of Northgate Architects has ended", result.Error);
        // Still two revisions: the new "Trial" revision was rolled back, and no binding was
        // written.
        Assert.Equal(2, RevitModelReader.Read(h.Doc).Revisions.Count);
        Assert.Null(ProjectBindingStorage.Read(h.Doc));
    }

    /// <summary>
    /// A model bound to the reviewed organisation with three issues waiting: revision 2 on A-101
    /// (approved), a new revision on A-103 (sent back), and one on A-104 whose revision the model
    /// then loses by being reopened unsaved.
    /// </summary>
    static async Task<ServerSession> Reviewed(Harness h)
    {
        // Only org-2 gets seats.
        h.Server.GrantSeats("org-2");
        var session = new ServerSession(h.Server.Url, new WindowsCredentialStore("LanviMex"), IssueDrawingsCommand.OpenLocation);
        await session.SignInAsync(default);
        var binding = new ProjectBinding { ServerUrl = h.Server.Url, OrganisationId = "org-2", OrganisationName = "Calder Partnership", ProjectId = "proj-2210", ProjectNumber = "2210" };
        // Each issue leaves its revision unmarked, so a later approval can mark it. It returns the
        // server's id for the issue, found through the plan's client IssueId.
        string Issue(long sheet, IssuePlan plan)
        {
            plan.SheetIds.Add(sheet);
            plan.ReasonForIssue = "For tender";
            plan.MarkRevisionIssued = false;
            var result = new RevitIssueExecutor(h.Doc, "test").Execute(plan, session.Destination(binding), _ => { });
            Assert.True(result.Succeeded, result.Error);
            return session.ProjectIssuesAsync(binding, default).Result.Single(i => i.ClientIssueId == plan.IssueId).Id;
        }
        using var reviewer = new HttpClient();
        // The reviewer reuses the token the sign-in stored for this server URL.
        reviewer.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", new WindowsCredentialStore("LanviMex").Read(h.Server.Url));
        async Task Decide(string id, string body) => (await reviewer.PostAsync(h.Server.Url + "/api/orgs/org-2/issues/" + id + "/review",
            new StringContent(body, Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();

        // Sheet 30 is issued under revision 21 and approved.
        await Decide(Issue(30, new IssuePlan { ExistingRevisionId = 21 }), "{\"decision\":\"approved\"}");
        // Sheet 33 is issued under a new revision and sent back, with a general comment and one
        // comment for A-103.
        await Decide(Issue(33, new IssuePlan { NewRevision = new NewRevisionSpec { Description = "Tender" } }),
            "{\"decision\":\"changes_requested\",\"comment\":\"Check grids\",\"sheetComments\":[{\"sheetNumber\":\"A-103\",\"comment\":\"Tag doors\"}]}");
        // The save comes before the third issue, so reopening drops the "Addendum" revision that
        // issue created.
        h.Doc.Save();
        Issue(34, new IssuePlan { NewRevision = new NewRevisionSpec { Description = "Addendum" } });
        h.Reopen();
        return session;
    }

    [Fact]
    public async Task J12_Review_status_marks_approved_revisions_issued_and_reports_the_rest()
    {
        // Mark issued now; resubmit later.
        await using var h = await Start("1\n2\n");
        using var session = await Reviewed(h);
        var message = "";
        Assert.Equal(Result.Succeeded, new ReviewStatusCommand().Execute(new ExternalCommandData(h.UI), ref message, new ElementSet()));

        // The approval marked revision 21 issued.
        Assert.True(((Revision)h.Doc.GetElement(new ElementId(21))).Issued);
        var said = h.Out.ToString();
        Assert.Contains("An issue was approved", said);
        Assert.Contains("Sent back: For tender, revision “Tender” (1 sheet)", said);
        Assert.Contains("Alex Morgan sent this back on ", said);
        Assert.Contains(": Check grids. A-103: Tag doors.", said);
        Assert.Contains("This model has lost the revision of an issue still with a reviewer", said);
    }

    [Fact]
    public async Task J13_Review_check_runs_when_a_bound_model_opens_and_is_silent_when_signed_out()
    {
        await using var h = await Start("2\n2\n");
        // These replies begin with 2, not 1 as in J12, and revision 21 stays unissued below.
        using var session = await Reviewed(h);
        var startup = new UIControlledApplication(h.App);
        ReviewSync.Register(startup);
        try
        {
            h.Reopen();
            // Reopening a bound model raises one external event; RunRaised runs the raised events
            // within the time limit and returns how many ran.
            Assert.Equal(1, Autodesk.Revit.UI.ExternalEvent.RunRaised(h.UI, TimeSpan.FromSeconds(20)));
            Assert.Contains("Sent back: For tender", h.Out.ToString());
            Assert.False(((Revision)h.Doc.GetElement(new ElementId(21))).Issued);

            session.SignOut();
            h.Reopen();
            // Once signed out, reopening raises no event.
            Assert.Equal(0, Autodesk.Revit.UI.ExternalEvent.RunRaised(h.UI, TimeSpan.FromSeconds(2)));
        }
        finally
        {
            // The registration is removed even if an assertion fails.
            ReviewSync.Unregister(startup);
        }
    }

    [Fact]
    public async Task J14_Opening_the_wizard_tidies_kept_copies_older_than_thirty_days()
    {
        await using var h = await Start();
        var old = Directory.CreateDirectory(Path.Combine(IssueCopy.RetainedRoot, "old")).FullName;
        var fresh = Directory.CreateDirectory(Path.Combine(IssueCopy.RetainedRoot, "fresh")).FullName;
        // Ages of 31 and 29 days fall either side of the thirty-day limit.
        Directory.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-31));
        Directory.SetLastWriteTimeUtc(fresh, DateTime.UtcNow.AddDays(-29));
        // The kept-copies root lies under the test's temp folder, so tidying touches only folders
        // this test made.
        Assert.StartsWith(h.Temp.Root, old);

        // As OpenWizard calls it, before the window (which needs WPF, not on this machine).
        IssueCopy.TidyUp();

        Assert.False(Directory.Exists(old));
        Assert.True(Directory.Exists(fresh));
    }

    [Fact]
    public async Task J15_Server_address_comes_from_the_environment_then_settings_then_the_default()
    {
        await using var h = await Start();
        // With neither variable nor settings file, the default address is used.
        Environment.SetEnvironmentVariable("LANVIMEX_SERVER_URL", null);
        Assert.Equal("http://localhost:4100", AddinSettings.Load().ServerUrl);
        Directory.CreateDirectory(Path.GetDirectoryName(AddinSettings.FilePath)!);
        File.WriteAllText(AddinSettings.FilePath, "{\"serverUrl\":\"https://issues.example\"}");
        Assert.Equal("https://issues.example", AddinSettings.Load().ServerUrl);
        // The environment variable wins over the settings file.
        Environment.SetEnvironmentVariable("LANVIMEX_SERVER_URL", "http://127.0.0.1:5000");
        Assert.Equal("http://127.0.0.1:5000", AddinSettings.Load().ServerUrl);
        Environment.SetEnvironmentVariable("LANVIMEX_SERVER_URL", null);
        // An empty address and a file that isn't JSON both fall back to the default.
        File.WriteAllText(AddinSettings.FilePath, "{\"serverUrl\":\"\"}");
        Assert.Equal("http://localhost:4100", AddinSettings.Load().ServerUrl);
        File.WriteAllText(AddinSettings.FilePath, "not json");
        Assert.Equal("http://localhost:4100", AddinSettings.Load().ServerUrl);
    }

    [Fact]
    public async Task A_failed_export_rolls_the_model_back()
    {
        await using var h = await Start();
        // A name longer than the file system allows makes the PDF export itself fail.
        var plan = new IssuePlan
        {
            SheetIds = { 30, 33 }, NewRevision = new NewRevisionSpec { Description = "Tender" }, NewSheetSetName = "Tender",
            FileNameTemplate = new string('x', 300) + "{SheetNumber}",
        };
        // A file name of 300 characters or more makes the PDF export itself fail.
        var result = new RevitIssueExecutor(h.Doc, "test").Execute(plan, new LocalOutbox(h.Temp.Path("out")), _ => { });

        // The error begins with the exception's type name.
        Assert.StartsWith("PathTooLongException", result.Error);
        var model = RevitModelReader.Read(h.Doc);
        // The revision, sheet set and sheet changes made before the failure are undone, and the
        // output folder is never created.
        Assert.Equal(2, model.Revisions.Count);
        Assert.Single(model.SheetSets);
        Assert.Empty(model.Sheets.Single(s => s.Number == "A-103").RevisionIds);
        Assert.False(Directory.Exists(h.Temp.Path("out")));
        // The document can still be saved after the roll-back.
        Assert.True(h.Doc.Save());
    }
}
