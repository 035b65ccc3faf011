/*
 * On Revit startup, adds a LanviMex ribbon tab with an "Issue" panel holding two buttons, one for
 * the issue wizard command and one for the review status command, and then hooks the review check
 * onto document opening. On shutdown, it unhooks that check again.
 */
using Autodesk.Revit.UI;
using LanviMex.Core.Server;
using LanviMex.Core.Wizard;

namespace LanviMex.Revit;

/// <summary>
/// LanviMex for Revit. Builds the ribbon and opens the issue wizard. Every family document is left
/// alone; the wizard is only useful on the project model.
/// </summary>
public sealed class App : IExternalApplication
{
    public const string TabName = "LanviMex";

    public Result OnStartup(UIControlledApplication application)
    {
        // CreateRibbonTab throws ArgumentException when a tab with this name already exists.
        // Catching it lets the panel go onto that tab instead of failing startup.
        try
        {
            application.CreateRibbonTab(TabName);
        }
        catch (Autodesk.Revit.Exceptions.ArgumentException)
        {
            // The tab already exists.
        }

        var panel = application.CreateRibbonPanel(TabName, "Issue");

        // Each button gives Revit this assembly's file path and the full name of a command class,
        // and Revit loads and runs that class when the button is pressed. Both buttons reuse the
        // same icon, drawn at 32 and 16 pixels.
        var issueButton = new PushButtonData(
            "LanviMexIssueDrawings",
            "Issue\nDrawings",
            System.Reflection.Assembly.GetExecutingAssembly().Location,
            typeof(IssueDrawingsCommand).FullName)
        {
            ToolTip = "Issue drawings: choose a revision and sheets, check them, and export the PDFs with an issue record.",
            LargeImage = UI.Icons.IssueDrawings(32),
            Image = UI.Icons.IssueDrawings(16),
        };
        panel.AddItem(issueButton);

        var reviewButton = new PushButtonData(
            "LanviMexReviewStatus",
            "Review\nStatus",
            System.Reflection.Assembly.GetExecutingAssembly().Location,
            typeof(ReviewStatusCommand).FullName)
        {
            ToolTip = "Review status: mark approved revisions issued, and resubmit issues a reviewer sent back.",
            LargeImage = UI.Icons.IssueDrawings(32),
            Image = UI.Icons.IssueDrawings(16),
        };
        panel.AddItem(reviewButton);

        // Creates the external event and subscribes to DocumentOpened. OnShutdown undoes both
        // through Unregister.
        ReviewSync.Register(application);
        return Result.Succeeded;
    }

    public Result OnShutdown(UIControlledApplication application)
    {
        ReviewSync.Unregister(application);
        return Result.Succeeded;
    }
}
