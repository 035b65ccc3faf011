// A stand-in for Revit's API (Autodesk.Revit.UI and Autodesk.Revit.Attributes), not Autodesk code.
// There is no window: the ribbon is recorded, task dialogs talk over standard output and input, and
// raised external events wait until the host runs them with ExternalEvent.RunRaised.
using System.Windows.Media;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Ex = Autodesk.Revit.Exceptions;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual = 1, ReadOnly = 2 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TransactionAttribute(TransactionMode mode) : Attribute
    {
        public TransactionMode Mode { get; } = mode;
    }
}

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public class ExternalCommandData
    {
        /// <summary>Host only: what Revit hands a command when its button is pressed.</summary>
        public ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; }
    }

    public class UIDocument(Document document)
    {
        public Document Document { get; } = document;
    }

    public class UIApplication(Application application)
    {
        public Application Application { get; } = application;
        public UIDocument? ActiveUIDocument { get; private set; }
        /// <summary>There is no main window, so no owner for dialogs.</summary>
        public IntPtr MainWindowHandle => IntPtr.Zero;

        /// <summary>Opens the model (or finds it open) and makes it the active one.</summary>
        public UIDocument OpenAndActivateDocument(string fileName)
        {
            ActiveUIDocument = new UIDocument(Application.OpenDocumentFile(fileName));
            return ActiveUIDocument;
        }
    }

    /// <summary>What an add-in's OnStartup gets; the ribbon it builds is kept for the host to read.</summary>
    public class UIControlledApplication
    {
        private readonly List<(string Tab, RibbonPanel Panel)> _panels = [];
        private readonly List<string> _tabs = [];

        /// <summary>Host only.</summary>
        public UIControlledApplication(Application application) { ControlledApplication = application.ControlledApplication; }
        public ControlledApplication ControlledApplication { get; }

        public void CreateRibbonTab(string tabName)
        {
            if (string.IsNullOrWhiteSpace(tabName)) throw new Ex.ArgumentException("The tab name is empty.");
            if (_tabs.Contains(tabName)) throw new Ex.ArgumentException("A tab named \"" + tabName + "\" already exists.");
            _tabs.Add(tabName);
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!_tabs.Contains(tabName)) throw new Ex.ArgumentException("There is no tab named \"" + tabName + "\".");
            if (_panels.Any(p => p.Tab == tabName && p.Panel.Name == panelName))
                throw new Ex.ArgumentException("The tab already has a panel named \"" + panelName + "\".");
            var panel = new RibbonPanel(panelName);
            _panels.Add((tabName, panel));
            return panel;
        }

        public List<RibbonPanel> GetRibbonPanels(string tabName) =>
            _tabs.Contains(tabName) ? _panels.Where(p => p.Tab == tabName).Select(p => p.Panel).ToList()
                : throw new Ex.ArgumentException("There is no tab named \"" + tabName + "\".");
    }

    public class RibbonPanel
    {
        private readonly List<RibbonItem> _items = [];
        internal RibbonPanel(string name) { Name = name; }
        public string Name { get; }

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            if (_items.Any(i => i.Name == itemData.Name)) throw new Ex.ArgumentException("The panel already has an item named \"" + itemData.Name + "\".");
            var item = itemData is PushButtonData b ? new PushButton(b) : new RibbonItem(itemData);
            _items.Add(item);
            return item;
        }

        public IList<RibbonItem> GetItems() => _items.ToList();
    }

    public abstract class RibbonItemData(string name, string text)
    {
        public string Name { get; } = name;
        public string Text { get; set; } = text;
        public string ToolTip { get; set; } = "";
    }

    // Unannotated, as Revit's API is: a class name from typeof(...).FullName is taken as it is.
#nullable disable annotations
    public class PushButtonData(string name, string text, string assemblyName, string className) : RibbonItemData(name, text)
    {
        public string AssemblyName { get; set; } = assemblyName;
        public string ClassName { get; set; } = className;
        public ImageSource LargeImage { get; set; }
        public ImageSource Image { get; set; }
    }
#nullable restore annotations

    public class RibbonItem
    {
        internal RibbonItem(RibbonItemData data) { Name = data.Name; ItemText = data.Text; ToolTip = data.ToolTip; }
        public string Name { get; }
        public string ItemText { get; set; }
        public string ToolTip { get; set; }
    }

    /// <summary>Keeps what the button was made with, so the host can see it and run its command.</summary>
    public class PushButton : RibbonItem
    {
        internal PushButton(PushButtonData data) : base(data)
        {
            AssemblyName = data.AssemblyName; ClassName = data.ClassName; LargeImage = data.LargeImage; Image = data.Image;
        }
        public string AssemblyName { get; }
        public string ClassName { get; }
        public ImageSource? LargeImage { get; }
        public ImageSource? Image { get; }
    }

    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    /// <summary>Raise may come from any thread; the handler runs only when the host calls RunRaised.</summary>
    public sealed class ExternalEvent : IDisposable
    {
        private static readonly List<ExternalEvent> Raised = [];
        private readonly IExternalEventHandler _handler;
        private bool _disposed;
        private ExternalEvent(IExternalEventHandler handler) { _handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler) => new(handler ?? throw new ArgumentNullException(nameof(handler)));

        public ExternalEventRequest Raise()
        {
            lock (Raised)
            {
                if (_disposed) return ExternalEventRequest.Denied;
                if (Raised.Contains(this)) return ExternalEventRequest.Pending;
                Raised.Add(this);
                Monitor.PulseAll(Raised);
                return ExternalEventRequest.Accepted;
            }
        }

        public void Dispose() { lock (Raised) { _disposed = true; Raised.Remove(this); } }

        /// <summary>
        /// Host only: runs every handler raised so far, on the calling thread, as Revit does when it is
        /// idle. With none raised it waits up to <paramref name="wait"/> for one. Returns how many ran.
        /// </summary>
        public static int RunRaised(UIApplication app, TimeSpan wait = default)
        {
            List<ExternalEvent> due;
            lock (Raised)
            {
                var until = DateTime.UtcNow + wait;
                while (Raised.Count == 0)
                {
                    var left = until - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero) return 0;
                    Monitor.Wait(Raised, left);
                }
                due = [.. Raised];
                Raised.Clear();
            }
            foreach (var e in due)
                try { e._handler.Execute(app); }
                catch (Exception ex) { Console.Error.WriteLine("External event \"" + e._handler.GetName() + "\" failed: " + ex); }
            return due.Count;
        }
    }

    public enum TaskDialogCommandLinkId { CommandLink1 = 1001, CommandLink2, CommandLink3, CommandLink4 }

    public enum TaskDialogResult { None = 0, Ok = 1, Cancel = 2, Retry = 4, Yes = 6, No = 7, Close = 8, CommandLink1 = 1001, CommandLink2, CommandLink3, CommandLink4 }

    /// <summary>
    /// Writes its texts and numbered command links to standard output. With links, it reads the
    /// choice (the link's number, 1 to 4) a line at a time from Console.In, looked up at each call
    /// so a test can Console.SetIn; end of input closes it, giving Cancel. Without links there is
    /// nothing to choose, so it reads nothing and gives Close.
    /// </summary>
    public class TaskDialog(string title)
    {
        private readonly SortedDictionary<TaskDialogCommandLinkId, string> _links = [];
        public string Title { get; } = title;
        public string MainInstruction { get; set; } = "";
        public string MainContent { get; set; } = "";
        public string FooterText { get; set; } = "";

        public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent) => _links[id] = mainContent;
        public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent, string supportingContent) =>
            _links[id] = mainContent + (string.IsNullOrEmpty(supportingContent) ? "" : " (" + supportingContent + ")");

        public static TaskDialogResult Show(string title, string mainInstruction) =>
            new TaskDialog(title) { MainInstruction = mainInstruction }.Show();

        public TaskDialogResult Show()
        {
            var output = Console.Out;
            output.WriteLine("[TaskDialog: " + Title + "]");
            foreach (var text in new[] { MainInstruction, MainContent })
                if (text.Length > 0) output.WriteLine(text);
            foreach (var (id, text) in _links) output.WriteLine("  " + Number(id) + ". " + text);
            if (FooterText.Length > 0) output.WriteLine(FooterText);
            if (_links.Count == 0) return TaskDialogResult.Close;
            while (true)
            {
                output.Write("Choose " + string.Join(", ", _links.Keys.Select(Number)) + ": ");
                output.Flush();
                var line = Console.In.ReadLine();
                if (line is null) { output.WriteLine("(closed)"); return TaskDialogResult.Cancel; }
                if (int.TryParse(line.Trim(), out var n) && _links.ContainsKey((TaskDialogCommandLinkId)(1000 + n)))
                {
                    output.WriteLine(n);
                    return (TaskDialogResult)(1000 + n);
                }
                output.WriteLine("\"" + line.Trim() + "\" is not one of the choices.");
            }
        }

        private static int Number(TaskDialogCommandLinkId id) => (int)id - 1000;
    }
}
