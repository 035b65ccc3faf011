/*
 * Lets the user choose where drawings are issued: a local folder destination, or a LanviMex
 * organisation and project reached through an optional server session. When server issuing starts
 * on, building the step starts resuming a stored sign-in, and the window waits on `Initialised`.
 * Signing in fills the organisations, preselects one from the model's binding or a sole
 * membership, then loads that organisation's projects. The chosen organisation and project give a
 * cached server destination that feeds the profile list and the revision step. Every async action
 * goes through `Busy`, which numbers runs so that only the latest one clears the busy state or
 * reports an error.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LanviMex.Core.Issues;
using LanviMex.Core.Server;

namespace LanviMex.Core.Wizard
{
    /// <summary>
    /// Where these drawings go: a LanviMex project, or a local folder. If the model already
    /// issues somewhere, we say so - silently moving an issue set between projects is
    /// the sort of thing that gets a BIM manager called at half five.
    /// </summary>
    public sealed class ProjectStepViewModel : StepViewModel
    {
        /// <summary>
        /// Source of the binding and of the central or local path written into new project
        /// bindings.
        /// </summary>
        private readonly ModelSnapshot _model;
        private readonly IIssueDestination _local;
        /// <summary>
        /// May be null; then `HasServer` is false and the step can only use the local destination.
        /// </summary>
        private readonly IServerSession _session;

        public ObservableCollection<OrganisationDto> Organisations { get; } = new ObservableCollection<OrganisationDto>();
        public ObservableCollection<ProjectDto> Projects { get; } = new ObservableCollection<ProjectDto>();
        public ProfilesViewModel Profiles { get; } = new ProfilesViewModel();
        public ProjectStepViewModel(ModelSnapshot model, IIssueDestination local, IServerSession session) : base(1, "Project")
        {
            _model = model; _local = local; _session = session;

            // Server issuing starts on only when a session exists and either the model is already
            // bound or a stored sign-in can be resumed; otherwise the step opens on the local
            // folder.
            _useServer = session != null && (model.Binding != null || session.HasStoredSignIn);

            SignInCommand = new RelayCommand(() => SignInAsync(), () => _session != null && !IsBusy && !IsSignedIn);
            // Enabled only while `SignInAsync` holds a token source, which it creates and clears
            // around the sign-in.
            CancelSignInCommand = new RelayCommand(() => _signIn?.Cancel(), () => _signIn != null);

            SignOutCommand = new RelayCommand(SignOut, () => IsSignedIn && !IsBusy);

            // Sign in before the window shows if we have somewhere to check - the
            // destination step should not open computing or waiting on a timeout
            Initialised = _useServer ? ResumeAsync() : Task.CompletedTask;
        }

        /// <summary>
        /// The work the destination step set going when it was built. The window
        /// waits for this before showing, so we never open computing or waiting
        /// on a timeout.
        /// </summary>
        public Task Initialised { get; }

        public RelayCommand SignInCommand { get; }
        public RelayCommand CancelSignInCommand { get; }
        public RelayCommand SignOutCommand { get; }

        public bool HasServer => _session != null;
        public string ServerUrl => _session?.ServerUrl ?? "";
        public string LocalDescription => _local.Description;

        private bool _useServer;
        public bool UseServer
        {
            get => _useServer;
            set
            {
                // Setting true without a session stores false; if the value was already false,
                // `Set` reports no change and nothing below runs.
                if (!Set(ref _useServer, value && HasServer)) return;
                Raise(nameof(UseLocal));
                Changed();
                // A local choice passes null to the profiles, not the local destination.
                Profiles.Load(_useServer ? Destination as IProfileStore : null);
                // Resumes at most once per step, because `ResumeAsync` sets `_resumed`; the task
                // is discarded since `Busy` catches its failures.
                if (_useServer && !_resumed) _ = ResumeAsync();
            }
        }
        public bool UseLocal { get => !_useServer; set => UseServer = !value; }

        public bool IsSignedIn => _me != null;
        public string SignedInAs => _me == null ? "" : _me.User.Name + " (" + _me.User.Email + ")";

        private bool _isBusy;
        public bool IsBusy
        {
            get => _isBusy;
            // The sign-in and sign-out command predicates read `IsBusy`, so every change
            // re-queries them.
            private set { if (!Set(ref _isBusy, value)) return; RefreshCommands(); Changed(); }
        }
        private string _busyText = "";
        public string BusyText { get => _busyText; private set => Set(ref _busyText, value); }

        private string? _error;
        public string? Error { get => _error; private set => Set(ref _error, value); }

        private OrganisationDto? _selectedOrganisation;
        public OrganisationDto? SelectedOrganisation
        {
            get => _selectedOrganisation;
            set
            {
                if (!Set(ref _selectedOrganisation, value)) return;
                Raise(nameof(SeatWarning)); Changed();
                // A new organisation always reloads projects with none preselected; the task is
                // not awaited.
                _ = LoadProjectsAsync(null);
            }
        }

        private ProjectDto? _selectedProject;
        public ProjectDto? SelectedProject
        {
            get => _selectedProject;
            // A different project means a different destination key, so the profiles are reloaded
            // from the new destination.
            set { if (!Set(ref _selectedProject, value)) return; Changed(); Profiles.Load(Destination as IProfileStore); }
        }

        /// <summary>Why issuing is off here, if it is. Null when it is fine.</summary>
        public string? SeatWarning
        {
            get
            {
                // An organisation that can issue never gets a warning, so the text below only
                // explains why `CanIssue` is false.
                if (SelectedOrganisation == null || SelectedOrganisation.CanIssue) return null;
                // The server says why, and the right answer differs: an admin
                // seat can sort the first, the owner has to sort the other
                if (SelectedOrganisation.ReadOnly && !string.IsNullOrWhiteSpace(SelectedOrganisation.ReadOnlyReason))
                    return SelectedOrganisation.Name + ": " + SelectedOrganisation.ReadOnlyReason;
                // Compared exactly, so a status with different casing falls through to the
                // messages below.
                if (SelectedOrganisation.Status == "suspended")
                    return SelectedOrganisation.Name + " has been suspended, so drawings cannot be issued. Contact LanviMex support.";
                // A read-only organisation with no reason is treated as an ended trial; a writable
                // one that still cannot issue lacks a suitable role.
                return SelectedOrganisation.ReadOnly
                    ? SelectedOrganisation.Name + "'s LanviMex trial has ended, so nothing new can be issued. "
                      + "Everything already issued stays available. Ask your organisation's owner to contact LanviMex to continue."
                    : "You need a LanviMex seat with the issuer, admin or owner role in " + SelectedOrganisation.Name + " to issue drawings. "
                      + "Ask your organisation's admin.";
            }
        }

        public string? BindingNote
        {
            get
            {
                var b = _model.Binding;
                if (b == null) return null;
                var bound = string.IsNullOrWhiteSpace(_model.CentralPath) ? _model.PathName : _model.CentralPath;
                // The mismatch note needs both paths non-empty; for example, bound "C:\A.rvt"
                // against current "c:\a.rvt" matches ignoring case and gives the plain note.
                if (b.BoundModelPath.Length > 0 && bound.Length > 0 && !string.Equals(b.BoundModelPath, bound, StringComparison.OrdinalIgnoreCase))
                    return "This model was set to issue to " + b.Label + " in a different file (" + b.BoundModelPath + "). If this file is for another job, choose its project here.";
                return "This model issues to " + b.Label + " (" + b.OrganisationName + ").";
            }
        }

        /// <summary>What the revision step should carry forward from.</summary>
        public IIssueDestination? Destination
        {
            get
            {
                if (!UseServer) return _local;      // local: always the local destination
                // Null while server issuing is chosen but incomplete; `CanContinue` is false in
                // those cases too.
                if (_session == null || SelectedOrganisation == null || SelectedProject == null) return null;

                // the issues step takes this destination; changing it is a new project, so a
                // different one is asked for rather than handing out the one already built
                var key = SelectedOrganisation.Id + "|" + SelectedProject.Id;
                // Repeated reads with the same key, for example "42|7", return the same instance
                // instead of asking the session again.
                if (_serverDestination != null && key == _serverDestinationKey) return _serverDestination;
                _serverDestinationKey = key;
                return _serverDestination = _session.Destination(new ProjectBinding
                {
                    ServerUrl = _session.ServerUrl,
                    OrganisationId = SelectedOrganisation.Id, OrganisationName = SelectedOrganisation.Name,
                    ProjectId = SelectedProject.Id, ProjectNumber = SelectedProject.Number, ProjectName = SelectedProject.Name,
                    BoundModelPath = string.IsNullOrWhiteSpace(_model.CentralPath) ? _model.PathName : _model.CentralPath,
                });
            }
        }

        /// <summary>
        /// Set by `ResumeAsync` so that switching back to the server does not resume twice.
        /// </summary>
        private bool _resumed;
        private IIssueDestination? _serverDestination;
        private string? _serverDestinationKey;

        /// <summary>
        /// Local issuing can always continue; server issuing also needs a finished sign-in, an
        /// organisation that can issue and a project.
        /// </summary>
        public override bool CanContinue
            => !UseServer || (!IsBusy && IsSignedIn && SelectedOrganisation?.CanIssue == true && SelectedProject != null);

        public override string? Hint
        {
            get
            {
                if (!UseServer) return null;
                if (IsBusy) return BusyText;
                if (!IsSignedIn) return "Sign in to LanviMex, or save to a local folder instead.";
                if (SelectedOrganisation == null) return "Choose an organisation.";
                if (!SelectedOrganisation.CanIssue) return "You cannot issue in this organisation yet.";
                if (SelectedProject == null) return "Choose the project these drawings belong to.";
                return null;
            }
        }

        // ---------------------------------------------------------------
        public async Task ResumeAsync()
        {
            // Without a session, `_resumed` stays false and nothing is checked.
            if (_session == null) return;
            _resumed = true;
            await Busy("Checking your LanviMex sign-in", async ct =>
            {
                var me = await _session.ResumeAsync(ct);
                // A null result means there is no sign-in to resume, so the step stays signed out
                // with no error.
                if (me != null) await SignedIn(me);
            });
        }

        public async Task SignInAsync()
        {
            if (_session == null) return;
            // Created before `Busy` runs, so `Busy` hands its token to the work and the cancel
            // command can stop the browser sign-in.
            _signIn = new CancellationTokenSource();
            CancelSignInCommand.RaiseCanExecuteChanged();
            try
            {
                await Busy("Finish signing in in your browser", async _ =>
                {
                    var me = await _session.SignInAsync(_signIn.Token);
                    await SignedIn(me);
                });
            }
            finally { _signIn.Dispose(); _signIn = null; CancelSignInCommand.RaiseCanExecuteChanged(); }
        }

        private void SignOut()
        {
            _session?.SignOut();
            _me = null;
            Organisations.Clear(); Projects.Clear(); Profiles.Load(null);
            // Writes the fields directly so that the organisation setter does not start a project
            // load after signing out.
            _selectedOrganisation = null; _selectedProject = null;
            Raise(nameof(SelectedOrganisation)); Raise(nameof(SelectedProject)); Raise(nameof(IsSignedIn)); Raise(nameof(SignedInAs));
            RefreshCommands(); Changed();
        }

        private MeDto? _me;
        private CancellationTokenSource? _signIn;

        private async Task SignedIn(MeDto me)
        {
            _me = me; Raise(nameof(IsSignedIn)); Raise(nameof(SignedInAs));
            Organisations.Clear();
            foreach (var o in me.Organisations) Organisations.Add(o);

            // If the model already issues somewhere, show that organisation - that is the answer
            // people want when they open this step
            var binding = _model.Binding;
            var matchesServer = binding != null && _session != null
                && string.Equals(binding.ServerUrl.TrimEnd('/'), _session.ServerUrl, StringComparison.OrdinalIgnoreCase);

            // The bound organisation wins when it is on this server; otherwise a sole membership
            // is picked; otherwise nothing.
            var preferred = (matchesServer ? Organisations.FirstOrDefault(o => o.Id == binding!.OrganisationId) : null)
                           ?? (Organisations.Count == 1 ? Organisations[0] : null);

            // Bypasses the setter, whose reload would pass no project to select, so the bound
            // project can be preselected below.
            _selectedOrganisation = preferred;
            Raise(nameof(SelectedOrganisation)); Raise(nameof(SeatWarning)); RefreshCommands();

            if (preferred != null)
                await LoadProjectsAsync(matchesServer ? binding!.ProjectId : null);

            Changed();
        }

        private async Task LoadProjectsAsync(string? select)
        {
            // The list and selection are cleared before the session check, so a missing
            // organisation still leaves them empty.
            Projects.Clear(); _selectedProject = null; Raise(nameof(SelectedProject));
            var org = SelectedOrganisation; if (_session == null || org == null) return;
            await Busy("Loading " + org.Name + "'s projects", async ct =>
            {
                // The number `Busy` has just given this load.
                var run = _busyRun;
                var projects = await _session.ProjectsAsync(org.Id, ct);
                // A newer load, for the organisation chosen since, owns the list.
                if (run != _busyRun) return;
                foreach (var p in projects) Projects.Add(p);
                // A project id that is absent from the list leaves no project selected.
                _selectedProject = select != null ? Projects.FirstOrDefault(p => p.Id == select) : null;
                Raise(nameof(SelectedProject));
            });
            // Runs after a discarded load as well; with no selected project, `Destination` is null
            // and the profiles get null.
            Profiles.Load(Destination as IProfileStore);
        }

        // Numbers each busy operation. Only the latest one reports its error or ends the busy
        // state, so a load that a change of organisation left behind does neither.
        private int _busyRun;

        private async Task Busy(string text, Func<CancellationToken, Task> work)
        {
            // For example, run 3 loads one organisation and run 4 starts for another; when run 3
            // ends, its error is dropped and busy stays on for run 4.
            var run = ++_busyRun;
            Error = null; BusyText = text; IsBusy = true;
            // Only the sign-in has a token source; resumes and project loads get
            // `CancellationToken.None`.
            try { await work(_signIn?.Token ?? CancellationToken.None); }
            catch (OperationCanceledException) { if (run == _busyRun) Error = "Sign-in was cancelled or timed out."; }
            catch (Exception ex) { if (run == _busyRun) Error = ex.Message; }
            finally { if (run == _busyRun) IsBusy = false; Raise(nameof(Hint)); }
        }

        private void RefreshCommands()
        {
            SignInCommand.RaiseCanExecuteChanged();
            SignOutCommand.RaiseCanExecuteChanged();
            CancelSignInCommand.RaiseCanExecuteChanged();
        }
    }
}
