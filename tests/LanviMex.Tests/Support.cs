using LanviMex.Core.Issues;
using Xunit;

// The jobs share environment variables, standard input and the current directory.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanviMex.Tests;

/// <summary>A folder of its own for one test, removed afterwards.</summary>
public sealed class TempDir : IDisposable
{
    public string Root { get; } = Directory.CreateDirectory(
        System.IO.Path.Combine(System.IO.Path.GetTempPath(), "lanvimex-tests", Guid.NewGuid().ToString("N"))).FullName;

    public string Path(params string[] parts) => System.IO.Path.Combine([Root, .. parts]);

    public void Dispose()
    {
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}

public static class Files
{
    /// <summary>A manifest for one-page PDFs written into the staging folder.</summary>
    public static IssueManifest Manifest(string staging, params string[] sheetNumbers)
    {
        Directory.CreateDirectory(staging);
        var manifest = new IssueManifest { ProjectKey = "1042", ProjectNumber = "1042", IssueReason = "For tender", RevisionUniqueId = "rev-b" };
        foreach (var number in sheetNumbers)
        {
            var file = Path.Combine(staging, number + ".pdf");
            File.WriteAllText(file, "%PDF-1.4 " + number);
            manifest.Sheets.Add(new ManifestSheet
            {
                SheetNumber = number, RevisionCode = "B", PdfFileName = number + ".pdf",
                PdfSha256 = IssueManifest.Sha256Of(file), PdfBytes = new FileInfo(file).Length,
            });
        }
        return manifest;
    }
}

/// <summary>
/// What the add-in runs in here: a user's own folders, the browser and Explorer stand-ins first on
/// PATH, a credential store of its own, the server stand-in, and a copy of the host's sample model
/// open and active in the Revit stand-in. Dialogs read the given input; what they write is kept.
/// </summary>
public sealed class Harness : IAsyncDisposable
{
    [System.Runtime.InteropServices.DllImport("libc.so.6")]
    static extern int setenv(string name, string value, int overwrite);

    public static readonly string Repo = Up(AppContext.BaseDirectory);
    static readonly string OriginalPath = Environment.GetEnvironmentVariable("PATH") ?? "";
    static string Up(string dir) => File.Exists(System.IO.Path.Combine(dir, "LanviMex.slnx")) ? dir : Up(Directory.GetParent(dir)!.FullName);

    readonly List<IDisposable> _sessions = new();
    readonly string _cwd = Environment.CurrentDirectory;
    public TempDir Temp { get; } = new();
    public LanviMex.StubServer.StubServer Server { get; private set; } = null!;
    public Autodesk.Revit.ApplicationServices.Application App { get; } = new("tester");
    public Autodesk.Revit.UI.UIApplication UI { get; }
    public Autodesk.Revit.DB.Document Doc { get; private set; } = null!;
    public string ModelPath => Temp.Path("model.json");
    public StringWriter Out { get; } = new();
    public List<string> Opened { get; } = new();

    Harness() => UI = new(App);

    public static async Task<Harness> Start(string input = "")
    {
        var h = new Harness();
        foreach (var (name, folder) in new[] { ("HOME", "home"), ("XDG_DATA_HOME", "data"), ("XDG_CONFIG_HOME", "config"), ("LANVIMEX_CREDENTIALS_DIR", "credentials") })
        {
            Environment.SetEnvironmentVariable(name, h.Temp.Path(folder));
            // The credential library reads the process's own environment, not .NET's copy of it.
            setenv(name, h.Temp.Path(folder), 1);
        }
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Repo, "stubs", "bin") + ":" + OriginalPath);
        Environment.CurrentDirectory = h.Temp.Root;
        h.Server = await LanviMex.StubServer.StubServer.StartAsync(uploadFolder: h.Temp.Path("uploads"));
        Environment.SetEnvironmentVariable("LANVIMEX_SERVER_URL", h.Server.Url);
        File.Copy(Path.Combine(Repo, "stubs", "RevitHost", "sample-model.json"), h.ModelPath);
        h.Doc = h.UI.OpenAndActivateDocument(h.ModelPath).Document;
        Console.SetIn(new StringReader(input));
        Console.SetOut(h.Out);
        return h;
    }

    /// <summary>The wizard, built from the same parts that IssueDrawingsCommand.OpenWizard joins.</summary>
    public LanviMex.Core.Wizard.WizardViewModel Wizard(LanviMex.Core.Wizard.WizardOptions? options = null)
    {
        var session = new LanviMex.Core.Server.ServerSession(LanviMex.Core.Server.AddinSettings.Load().ServerUrl,
            new LanviMex.Core.Server.WindowsCredentialStore("LanviMex"), LanviMex.Revit.IssueDrawingsCommand.OpenLocation);
        _sessions.Add(session);
        return new(LanviMex.Revit.RevitModelReader.Read(Doc), new LocalOutbox(Temp.Path("outbox")),
            new LanviMex.Revit.RevitIssueExecutor(Doc, LanviMex.Revit.IssueDrawingsCommand.ToolVersion),
            options ?? new(), Opened.Add, session);
    }

    /// <summary>Signs in through the browser stand-in if need be, then picks the organisation and project.</summary>
    public static async Task ChooseProject(LanviMex.Core.Wizard.WizardViewModel wizard, string organisationId, string projectId)
    {
        var step = wizard.Project;
        step.UseServer = true;
        await Until(() => !step.IsBusy);
        if (!step.IsSignedIn)
        {
            step.SignInCommand.Execute(null);
            await Until(() => step.IsSignedIn && !step.IsBusy);
        }
        step.SelectedOrganisation = step.Organisations.Single(o => o.Id == organisationId);
        await Until(() => step.Projects.Count > 0 && !step.IsBusy);
        step.SelectedProject = step.Projects.Single(p => p.Id == projectId);
        await step.Profiles.Loaded;
    }

    /// <summary>Presses Next, as the window's button does, which it can only do when the step allows.</summary>
    public static void Next(LanviMex.Core.Wizard.WizardViewModel wizard)
    {
        Assert.True(wizard.NextCommand.CanExecute(null), wizard.CurrentStep.Title + ": " + wizard.CurrentStep.Hint);
        wizard.NextCommand.Execute(null);
    }

    public static async Task Until(Func<bool> done, int seconds = 20)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !done(); await Task.Delay(20))
            if (DateTime.UtcNow > end) throw new TimeoutException("Gave up waiting.");
    }

    public Autodesk.Revit.DB.Document Reopen()
    {
        Doc.Close(false);
        return Doc = UI.OpenAndActivateDocument(ModelPath).Document;
    }

    public async ValueTask DisposeAsync()
    {
        Console.SetIn(new StringReader(""));
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
        Environment.CurrentDirectory = _cwd;
        foreach (var session in _sessions) session.Dispose();
        await Server.DisposeAsync();
        Temp.Dispose();
    }
}

/// <summary>A real session whose project lists each wait until the test releases that organisation.</summary>
public sealed class HeldProjects(LanviMex.Core.Server.IServerSession inner) : LanviMex.Core.Server.IServerSession
{
    readonly System.Collections.Concurrent.ConcurrentDictionary<string, TaskCompletionSource> _held = new();
    TaskCompletionSource Held(string id) => _held.GetOrAdd(id, _ => new(TaskCreationOptions.RunContinuationsAsynchronously));
    public void Release(string organisationId) => Held(organisationId).SetResult();

    public string ServerUrl => inner.ServerUrl;
    public bool HasStoredSignIn => inner.HasStoredSignIn;
    public Task<LanviMex.Core.Server.MeDto> ResumeAsync(CancellationToken ct) => inner.ResumeAsync(ct);
    public Task<LanviMex.Core.Server.MeDto> SignInAsync(CancellationToken ct) => inner.SignInAsync(ct);
    public void SignOut() => inner.SignOut();
    public IIssueDestination Destination(ProjectBinding binding) => inner.Destination(binding);

    public async Task<List<LanviMex.Core.Server.ProjectDto>> ProjectsAsync(string id, CancellationToken ct)
    {
        await Held(id).Task;
        return await inner.ProjectsAsync(id, ct);
    }
}
