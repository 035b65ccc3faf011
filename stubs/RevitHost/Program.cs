// A stand-in for Revit itself, not Autodesk code: a console host that does Revit's part and no more.
// It reads an add-in manifest (LanviMex.addin beside the host unless --addin names one), loads each
// application it names and calls OnStartup; opens the model given (a JSON file, format at the top of
// stubs/RevitAPI/Model.cs) as the active document; then reads lines from standard input:
//   a button's text as the add-in put it on the ribbon ("Issue Drawings"), or a command's full class
//   name ("LanviMex.Revit.ReviewStatusCommand"), which runs that command; "save" saves the model.
// After each line it runs raised external events. Task dialogs read their answers (1-4) from the same
// input. At the end of input it calls OnShutdown.
//   dotnet run --project stubs/RevitHost -- [model.json] [--addin path/to/LanviMex.addin]
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

string? modelPath = null;
var manifestPath = Path.Combine(AppContext.BaseDirectory, "LanviMex.addin");
for (var i = 0; i < args.Length; i++)
{
    if (args[i] == "--addin" && i + 1 < args.Length) manifestPath = args[++i];
    else modelPath = args[i];
}

var app = new Application();
var ui = new UIControlledApplication(app);
var uiapp = new UIApplication(app);
var assemblies = new List<Assembly>();
var started = new List<IExternalApplication>();

// Revit's part at start: each application in the manifest is loaded and started; one that fails is
// reported and left out, and Revit carries on without it.
var manifestDir = Path.GetDirectoryName(Path.GetFullPath(manifestPath))!;
List<XElement> addIns;
try { addIns = XDocument.Load(manifestPath).Root!.Elements("AddIn").ToList(); }
catch (Exception ex) { Console.WriteLine("Cannot read the add-in manifest " + manifestPath + ": " + ex.Message); addIns = []; }
foreach (var addIn in addIns)
{
    var name = (string?)addIn.Element("Name") ?? "(unnamed)";
    try
    {
        var assembly = Assembly.LoadFrom(Path.Combine(manifestDir, (string)addIn.Element("Assembly")!));
        assemblies.Add(assembly);
        if ((string?)addIn.Attribute("Type") != "Application") continue;
        var type = assembly.GetType((string)addIn.Element("FullClassName")!, throwOnError: true)!;
        var application = (IExternalApplication)Activator.CreateInstance(type)!;
        var result = application.OnStartup(ui);
        Console.WriteLine("Add-in " + name + ": OnStartup " + result);
        if (result == Result.Succeeded) started.Add(application);
    }
    catch (Exception ex)
    {
        Console.WriteLine("Add-in " + name + " failed to start and is not loaded: " + ex.Message.TrimEnd() + " (" + ex.GetType().FullName + ")");
    }
}

if (modelPath is not null)
{
    try
    {
        var doc = uiapp.OpenAndActivateDocument(modelPath).Document;
        Console.WriteLine("Opened " + doc.PathName + " (" + doc.Title + ")");
    }
    catch (Exception ex)
    {
        Console.WriteLine("Could not open " + modelPath + ": " + ex.Message);
    }
}
else Console.WriteLine("No model open.");

// The buttons as the add-in put them on the ribbon; empty when its OnStartup failed.
List<PushButton> buttons;
try { buttons = ui.GetRibbonPanels("LanviMex").SelectMany(p => p.GetItems()).OfType<PushButton>().ToList(); }
catch (Autodesk.Revit.Exceptions.ArgumentException) { buttons = []; }
Console.WriteLine(buttons.Count == 0 ? "Nothing on the LanviMex ribbon tab."
    : "Buttons: " + string.Join(", ", buttons.Select(b => "\"" + Words(b.ItemText) + "\"")));

while (true)
{
    // Revit runs raised external events when idle; the wait lets a background check report.
    ExternalEvent.RunRaised(uiapp, TimeSpan.FromSeconds(1));
    if (!Console.IsInputRedirected) Console.Write("> ");
    // Console.In itself, unbuffered by this host, so task dialogs read the lines after this one.
    var line = Console.In.ReadLine();
    if (line is null) break;
    line = Words(line);
    if (line.Length == 0) continue;
    // Echoed when piped, so the output reads as a transcript.
    if (Console.IsInputRedirected) Console.WriteLine("> " + line);

    if (line.Equals("save", StringComparison.OrdinalIgnoreCase))
    {
        var doc = uiapp.ActiveUIDocument?.Document;
        try { Console.WriteLine(doc is null ? "No model open." : doc.Save() ? "Saved " + doc.PathName : "Not saved."); }
        catch (Exception ex) { Console.WriteLine("Save failed: " + ex.Message); }
        continue;
    }

    // A button runs the class it was made with, from its assembly; a class name is looked up in the
    // add-ins' assemblies, as Revit's external tools do.
    var button = buttons.FirstOrDefault(b => Words(b.ItemText).Equals(line, StringComparison.OrdinalIgnoreCase));
    Type? commandType;
    try
    {
        commandType = button is not null
            ? Assembly.LoadFrom(button.AssemblyName).GetType(button.ClassName, throwOnError: true)
            : assemblies.Select(a => a.GetType(line)).FirstOrDefault(t => t is not null);
    }
    catch (Exception ex)
    {
        Console.WriteLine("Cannot load the command of \"" + line + "\": " + ex.Message);
        continue;
    }
    if (commandType is null || !typeof(IExternalCommand).IsAssignableFrom(commandType))
    {
        var names = buttons.Count == 0 ? CommandNames().ToList() : [];
        Console.WriteLine("Unknown button or command \"" + line + "\"." + (buttons.Count > 0 ? "" : names.Count == 0 ? " No add-in is loaded."
            : " The ribbon is empty; type a command's full class name, e.g. " + string.Join(" or ", names) + "."));
        continue;
    }

    var message = "";
    try
    {
        var command = (IExternalCommand)Activator.CreateInstance(commandType)!;
        var result = command.Execute(new ExternalCommandData(uiapp), ref message, new ElementSet());
        Console.WriteLine(commandType.FullName + ": " + result + (message.Length > 0 ? ": " + message : ""));
    }
    catch (Exception ex)
    {
        Console.WriteLine(commandType.FullName + " threw: " + ex.Message.TrimEnd() + " (" + ex.GetType().FullName + ")");
    }
}

foreach (var application in started)
{
    try { Console.WriteLine("OnShutdown " + application.OnShutdown(ui)); }
    catch (Exception ex) { Console.WriteLine("OnShutdown failed: " + ex.Message); }
}
return 0;

// "Issue\nDrawings" as typed: "Issue Drawings".
static string Words(string text) => string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

IEnumerable<string> CommandNames() => assemblies.SelectMany(a =>
{
    try { return a.GetTypes(); }
    catch (ReflectionTypeLoadException ex) { return ex.Types.OfType<Type>(); }
}).Where(t => t.IsClass && !t.IsAbstract && typeof(IExternalCommand).IsAssignableFrom(t)).Select(t => t.FullName!);
