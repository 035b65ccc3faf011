/*
 * Two routes lead to the same review check. The Review Status button runs it on demand, and a
 * DocumentOpened observer runs it in the background for each opened project model that has a
 * binding. Both routes read the binding, snapshot the model, fetch the project's issues from the
 * server and combine them with ReviewCheck.For. Show then offers to mark approved revisions
 * issued, offers to resubmit each sent-back issue through the issue wizard, and warns about issues
 * whose revision the model no longer holds. The background route works on a pool thread, so it
 * queues its findings and raises an external event whose handler shows them on Revit's thread.
 */
using System.Collections.Concurrent;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using LanviMex.Core.Issues;
using LanviMex.Core.Review;
using LanviMex.Core.Server;
using LanviMex.Core.Wizard;

namespace LanviMex.Revit;

/// <summary>
/// 'Review Status': asks the server how the issues from this model stand with reviewers, and acts
/// on the answer. Approved revisions can be marked issued in Revit (only on request, as marking
/// locks in clouds and the issuer); issues a reviewer sent back can be resubmitted immediately.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class ReviewStatusCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var document = commandData.Application.ActiveUIDocument?.Document;
        if (document is null || document.IsFamilyDocument)
        {
            TaskDialog.Show("LanviMex", "Open a project model to check its reviews.");
            return Result.Cancelled;
        }

        var binding = ProjectBindingStorage.Read(document);
        // An empty server URL counts as unbound, the same as no binding at all.
        if (binding is null || binding.ServerUrl.Length == 0)
        {
            TaskDialog.Show("LanviMex",
                "This model is not linked to a LanviMex project yet. It is linked the first time you issue drawings from it to a project.");
            return Result.Cancelled;
        }

        ReviewCheck check;
        try
        {
            // The snapshot is taken here, on Revit's thread, before the server work moves to the
            // thread pool.
            var model = RevitModelReader.ReadForReviewCheck(document);
            // Task.Run together with ConfigureAwait(false) keeps the awaits off Revit's
            // synchronization context. Waiting with GetResult therefore blocks Revit until the
            // answer arrives without deadlocking.
            var issues = Task.Run(async () =>
            {
                using var session = new ServerSession(
                    binding.ServerUrl,
                    new WindowsCredentialStore("LanviMex"),
                    IssueDrawingsCommand.OpenLocation);
                // Three minutes leaves room for an interactive sign-in. The background check
                // allows 30 seconds and never prompts.
                using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(3));
                // A null from ResumeAsync means no usable stored sign-in, so the user is asked to
                // sign in.
                if (await session.ResumeAsync(timeout.Token).ConfigureAwait(false) is null)
                {
                    await session.SignInAsync(timeout.Token).ConfigureAwait(false);
                }
                return await session.ProjectIssuesAsync(binding, timeout.Token).ConfigureAwait(false);
            }).GetAwaiter().GetResult();
            check = ReviewCheck.For(model, issues);
        }
        catch (Exception ex)
        {
            // Any failure, including the timeout or a failed sign-in, ends the command with
            // Cancelled after telling the user.
            TaskDialog.Show("LanviMex", "LanviMex could not read this project's issues from " + binding.ServerUrl + ": " + ex.Message);
            return Result.Cancelled;
        }

        // onDemand true makes an empty check produce a message instead of staying silent.
        ReviewSync.Show(commandData.Application, document, check, onDemand: true);
        return Result.Succeeded;
    }
}

/// <summary>
/// The review check, shared by the opening-document event and the Review Status button.
/// </summary>
public static class ReviewSync
{
    /// <summary>
    /// Holds a document together with its check until the handler can show it on Revit's thread.
    /// </summary>
    private sealed class Found(Document doc, ProjectBinding binding, ReviewCheck check)
    {
        public Document Doc { get; } = doc;
        public ProjectBinding Binding { get; } = binding;
        public ReviewCheck Check { get; } = check;
    }

    /// <summary>
    /// Null before Register and after Unregister. Code that raises the event uses ?., so a result
    /// found after shutdown simply stays queued.
    /// </summary>
    private static ExternalEvent? _event;
    /// <summary>
    /// Enqueued from pool threads and drained by the handler on Revit's thread, hence a concurrent
    /// queue.
    /// </summary>
    private static readonly ConcurrentQueue<Found> Waiting = new();

    private sealed class Handler : IExternalEventHandler
    {
        public string GetName() => "LanviMex review check";

        public void Execute(UIApplication app)
        {
            // Drains everything waiting, because several models can finish their checks before the
            // handler runs. A document closed in the meantime is no longer a valid object and is
            // skipped.
            while (Waiting.TryDequeue(out var found))
            {
                if (found.Doc.IsValidObject)
                    ReviewSync.Show(app, found.Doc, found.Check, onDemand: false);
            }
        }
    }

    public static void Register(UIControlledApplication application)
    {
        _event = ExternalEvent.Create(new Handler());
        application.ControlledApplication.DocumentOpened += OnOpened;
    }

    public static void Unregister(UIControlledApplication application)
    {
        application.ControlledApplication.DocumentOpened -= OnOpened;
        _event?.Dispose();
        _event = null;
    }

    private static void OnOpened(object? sender, DocumentOpenedEventArgs e)
    {
        try
        {
            var doc = e.Document;
            // Linked models and families are not checked; only project models opened in their own
            // right are.
            if (doc is null || doc.IsFamilyDocument || doc.IsLinked)
                return;
            var binding = ProjectBindingStorage.Read(doc);
            if (binding is null || binding.ServerUrl.Length == 0)
                return;
            // The snapshot is read synchronously inside the event, since the document is only read
            // on Revit's thread. Only the server call goes to the background.
            var model = RevitModelReader.ReadForReviewCheck(doc);
            _ = Task.Run(() => CheckInBackground(doc, binding, model));
        }
        catch (Exception)
        {
            // Revit's opening handler must not be broken by this observer.
        }
    }

    private static async Task CheckInBackground(Document doc, ProjectBinding binding, ModelSnapshot model)
    {
        try
        {
            // The location callback does nothing, and the check gives up unless a sign-in is
            // already stored, so opening a model never prompts the user.
            using var session = new ServerSession(binding.ServerUrl, new WindowsCredentialStore("LanviMex"), _ => { });
            if (!session.HasStoredSignIn)
                return;
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var issues = await session.ProjectIssuesAsync(binding, timeout.Token).ConfigureAwait(false);
            var check = ReviewCheck.For(model, issues);
            // An empty check queues nothing, so the model opens without any dialog.
            if (check.IsEmpty)
                return;
            Waiting.Enqueue(new Found(doc, binding, check));
            // Raise asks Revit to call the handler when it next can, rather than running it right
            // away.
            _event?.Raise();
        }
        catch (Exception)
        {
            // Offline, signed out or reviews off: the model just opens as usual.
        }
    }

    /// <summary>
    /// Asks about, and acts on, what was found.
    /// </summary>
    public static void Show(UIApplication app, Document doc, ReviewCheck check, bool onDemand)
    {
        if (check.IsEmpty)
        {
            if (onDemand)
                TaskDialog.Show("LanviMex", "Nothing needs doing in this model: no issue from it has been approved or sent back since it was last brought up to date.");
            return;
        }

        // The dialogs come in a fixed order: approved revisions first, then each sent-back issue
        // in turn, then issues whose revision the model has lost.
        if (check.ToMarkIssued.Count > 0)
            OfferToMarkIssued(doc, check.ToMarkIssued);

        foreach (var returned in check.Returned)
        {
            var issue = returned.Issue;
            var resubmit = new TaskDialog("LanviMex")
            {
                MainInstruction = "Sent back: " + Describe(issue),
                MainContent = ReviewCheck.Feedback(issue),
                FooterText = "The revision is not issued. Make the changes, then resubmit at the same revision.",
            };
            resubmit.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Resubmit now",
                "Opens Issue Drawings on the same revision and sheets, with these comments.");
            resubmit.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Later",
                "Resubmit from Issue Drawings, or LanviMex asks again next time this model opens.");
            var choice = resubmit.Show();
            if (choice == TaskDialogResult.CommandLink1)
            {
                // The wizard works on the active model, so resubmitting is refused when the check
                // belongs to another open model, such as one opened in the background.
                if (app.ActiveUIDocument?.Document != doc)
                {
                    TaskDialog.Show("LanviMex", "Make this model the active one in Revit, then use Review Status to resubmit.");
                    continue;
                }
                IssueDrawingsCommand.OpenWizard(app, doc, new WizardOptions
                {
                    Resubmission = ReviewCheck.ResubmissionFor(returned),
                });
            }
        }

        if (check.NotInModel.Count > 0)
        {
            var panel = new TaskDialog("LanviMex")
            {
                MainInstruction = "This model has lost the revision of "
                    + (check.NotInModel.Count == 1 ? "an issue" : check.NotInModel.Count + " issues")
                    + " still with a reviewer",
                MainContent = string.Join("\n", check.NotInModel.Select(i => "• " + Describe(i) + " (" + StateWord(i.State) + ")"))
                    + "\n\nIt was probably closed without saving after issuing. Open the copy that was saved after the issue, or withdraw the issue on the web and issue again.",
            };
            panel.Show();
        }
    }

    private static void OfferToMarkIssued(Document doc, List<ApprovedRevision> approved)
    {
        var panel = new TaskDialog("LanviMex")
        {
            MainInstruction = approved.Count == 1
                ? "An issue was approved"
                : approved.Count + " revisions' issues were approved",
            MainContent = string.Join("\n", approved.Select(a =>
                "• Revision “" + a.Revision.Description + "”: " + string.Join("; ",
                    a.Issues.Select(i => Describe(i) + (i.DecidedBy is null ? "" : ", approved by " + i.DecidedBy.Name))))),
            FooterText = "With review on, LanviMex marks the revision issued in Revit only once a reviewer approves it.",
        };
        panel.AddCommandLink(TaskDialogCommandLinkId.CommandLink1,
            "Mark " + (approved.Count == 1 ? "the revision" : "them") + " issued now",
            "Locks the revision's clouds, as for any issued revision. Save or synchronise the model afterwards.");
        panel.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Not now",
            "LanviMex asks again the next time this model opens.");
        // Any answer other than the first link, including closing the dialog, leaves every
        // revision unchanged.
        if (panel.Show() != TaskDialogResult.CommandLink1)
            return;

        var failures = MarkIssued(doc, [.. approved.Select(a => a.Revision)]);
        if (failures.Count > 0)
        {
            TaskDialog.Show("LanviMex",
                "Not every revision could be marked issued:\n" + string.Join("\n", failures) + "\n\nLanviMex asks again the next time this model opens.");
        }
    }

    /// <summary>
    /// Marks the named revisions issued, each in its own transaction. A revision that is gone or
    /// already issued is skipped; one that is checked out by someone else, changed in the central
    /// model or fails to update is reported with its reason, rather than failing the whole batch.
    /// </summary>
    public static List<string> MarkIssued(Document doc, List<RevisionInfo> revisions)
    {
        var failures = new List<string>();
        foreach (var wanted in revisions)
        {
            var id = new ElementId(wanted.Id);
            // A revision that is missing or already issued is skipped without being reported, so
            // running the command again after a partial success only retries the rest.
            if (doc.GetElement(id) is not Revision revision || revision.Issued)
                continue;
            // The worksharing checks run before any transaction, so a revision that would fail is
            // reported with a readable reason.
            if (doc.IsWorkshared && WorksharingUtils.GetCheckoutStatus(doc, id) == CheckoutStatus.OwnedByOtherUser)
            {
                failures.Add("• “" + wanted.Description + "” is checked out by "
                    + WorksharingUtils.GetWorksharingTooltipInfo(doc, id).Owner + ".");
                continue;
            }
            if (doc.IsWorkshared
                && WorksharingUtils.GetModelUpdatesStatus(doc, id) == ModelUpdatesStatus.UpdatedInCentral)
            {
                failures.Add("• “" + wanted.Description + "” has changed in the central model since this copy was synchronised. Synchronise, then use Review Status.");
                continue;
            }
            try
            {
                // Each revision gets its own transaction, so a failure rolls back only that
                // revision and is added to the list.
                RevitTransactions.Run(doc, "LanviMex: Mark approved revision issued", () =>
                {
                    // An issuer name that is already set is kept; the current Revit user name
                    // fills it only when it is blank.
                    if (string.IsNullOrWhiteSpace(revision.IssuedBy))
                        revision.IssuedBy = doc.Application.Username;
                    revision.Issued = true;
                });
            }
            catch (Exception ex)
            {
                failures.Add("• “" + wanted.Description + "”: " + ex.Message);
            }
        }
        return failures;
    }

    /// <summary>
    /// For example, reason "For approval" on revision "A" with one sheet gives: For approval,
    /// revision “A” (1 sheet).
    /// </summary>
    private static string Describe(IssueSummaryDto issue) =>
        issue.IssueReason + ", revision “" + issue.Revision.Description + "” (" + (issue.Sheets.Count == 1 ? "1 sheet" : issue.Sheets.Count + " sheets") + ")";

    /// <summary>
    /// Every state other than "rejected" is shown as waiting for review.
    /// </summary>
    private static string StateWord(string state) => state == "rejected" ? "sent back" : "waiting for review";
}
