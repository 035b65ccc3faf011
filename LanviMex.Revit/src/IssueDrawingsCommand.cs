/*
 * Runs from the Issue Drawings button. It first checks that a project model, not a family, is
 * active. It then builds what the issue wizard needs (a local outbox, a Revit-backed executor, a
 * server session and a snapshot of the model) and shows the wizard modally over Revit's main
 * window. OpenWizard is also called by the review check to resubmit a sent-back issue, with
 * WizardOptions carrying the resubmission. Errors come back as a message string, which Execute
 * hands to Revit through the ref message parameter.
 */
using System.Reflection;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using LanviMex.Core.Issues;
using LanviMex.Core.Server;
using LanviMex.Core.Wizard;
using LanviMex.UI.Views;

namespace LanviMex.Revit;

/// <summary>
/// Ribbon entry point. Reads the open model and opens the issue wizard as a modal dialog.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class IssueDrawingsCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var document = commandData.Application.ActiveUIDocument?.Document;
        // The document is null when no project is open at all.
        if (document is null || document.IsFamilyDocument)
        {
            TaskDialog.Show("LanviMex", "Open a project model to issue drawings.");
            return Result.Cancelled;
        }

        var failure = OpenWizard(commandData.Application, document, new WizardOptions());
        if (failure is null)
            return Result.Succeeded;
        // Returning Failed with a message makes Revit show that message to the user.
        message = failure;
        return Result.Failed;
    }

    /// <summary>
    /// Opens the wizard on a model. Copies left behind by an earlier, interrupted issue are tidied
    /// first. Returns an error message, or null when the wizard closed without one.
    /// </summary>
    internal static string? OpenWizard(UIApplication app, Document doc, WizardOptions options)
    {
        WizardViewModel? model = null;
        ServerSession? session = null;
        try
        {
            var outbox = new LocalOutbox(LocalOutbox.DefaultRoot);
            // A failure here is ignored, so leftover copies never stop the wizard from opening.
            try { IssueCopy.TidyUp(); } catch (Exception) { }
            var executor = new RevitIssueExecutor(doc, ToolVersion);
            // The outbox root is what the wizard presents as the destination of the exported
            // files.
            options.DestinationDescription = outbox.Root;
            // The server URL comes from the add-in settings here, while the Review Status button
            // uses the URL stored in the model's binding.
            session = new ServerSession(
                AddinSettings.Load().ServerUrl,
                new WindowsCredentialStore("LanviMex"),
                OpenLocation);
            model = new WizardViewModel(RevitModelReader.Read(doc), outbox, executor, options, OpenLocation, session);
            var window = new WizardWindow(model, app.MainWindowHandle);
            // ShowDialog blocks until the wizard closes, so the session stays in use until then
            // and is disposed only in the finally block.
            window.ShowDialog();
            return null;
        }
        catch (Exception ex)
        {
            // If the issue had already been filed when the error came, reporting failure would
            // mislead. The user is told it was filed, and null lets Execute return Succeeded.
            if (model is not null && model.Issue.IsSucceeded)
            {
                TaskDialog.Show("LanviMex",
                    "The issue was filed, but the wizard then hit an error: " + ex.Message);
                return null;
            }
            return "LanviMex could not open the issue wizard: " + ex.Message;
        }
        finally
        {
            // Runs on every path; the session is still null if the failure happened before it was
            // created.
            session?.Dispose();
        }
    }

    /// <summary>
    /// Falls back to "dev" when the assembly carries no informational version attribute. The value
    /// is passed to the issue executor.
    /// </summary>
    internal static string ToolVersion =>
        typeof(IssueDrawingsCommand).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion ?? "dev";

    /// <summary>
    /// Web addresses are opened through the shell, which means the default browser. Anything else
    /// is treated as a path and passed to explorer.exe in quotes, so a folder path containing
    /// spaces stays one argument.
    /// </summary>
    internal static void OpenLocation(string location)
    {
        if (location.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || location.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(location) { UseShellExecute = true });
        }
        else
        {
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + location + "\"")
                { UseShellExecute = true });
        }
    }
}
