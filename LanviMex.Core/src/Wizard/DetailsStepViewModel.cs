using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using LanviMex.Core.Issues;
using LanviMex.Core.Naming;
using LanviMex.Core.Server;

namespace LanviMex.Core.Wizard
{
    /// <summary>
    /// The issue's particulars, and the transmittal recipients.
    /// </summary>
    /// <remarks>
    /// Which recipients are preselected is the whole point of this step:
    /// someone performing their first issue does not know who should get it.
    /// The client's rules (what is required per sheet, and who to use when)
    /// are applied before anything is shown.
    /// </remarks>
    public sealed class DetailsStepViewModel : StepViewModel
    {
        readonly ModelSnapshot _model;
        /// <summary>
        /// Both are read on demand, so the preview follows the current selection and revision code
        /// rather than the ones at construction.
        /// </summary>
        readonly Func<IReadOnlyList<SheetRowViewModel>> _selectedSheets;
        readonly Func<string> _revisionCode;

        bool _exportDwg;
        string _selectedDwgSetup;
        bool _dwgEdited;

        public DetailsStepViewModel(ModelSnapshot model, WizardOptions options,
            Func<IReadOnlyList<SheetRowViewModel>> selectedSheets, Func<string> revisionCode) : base(4, "Details")
        {
            _model = model;
            _selectedSheets = selectedSheets;
            _revisionCode = revisionCode;
            Reasons = new ObservableCollection<string>(options.ReasonsForIssue);
            _fileNameTemplate = options.FileNameTemplate;
            Recipients = new RecipientsViewModel(() => Changed());
            // Revit's defaults are always last, so the list is never empty even when the model has
            // no setups.
            DwgSetups = new ObservableCollection<string>(model.DwgExportSetups.Concat(new[] { RevitDwgDefaults }));
            _exportDwg = options.ExportDwg;
            _selectedDwgSetup = PickDwgSetup(options.DwgExportSetup);
            Recipients.DwgAvailable = _exportDwg;
        }

        public ObservableCollection<string> DwgSetups { get; }
        public bool HasNoDwgSetups => _model.DwgExportSetups.Count == 0;

        public bool ExportDwg
        {
            get => _exportDwg;
            set
            {
                if (!Set(ref _exportDwg, value)) return;
                // Marks the DWG choice as the user's own, so the server's defaults no longer
                // overwrite it.
                _dwgEdited = true;
                Recipients.DwgAvailable = value;
                Raise(nameof(FileNamePreview));
                Changed();
            }
        }

        public string SelectedDwgSetup
        {
            get => _selectedDwgSetup;
            set
            {
                // Null falls back to Revit's defaults instead of leaving no choice.
                if (!Set(ref _selectedDwgSetup, value ?? RevitDwgDefaults)) return;
                _dwgEdited = true;
                Changed();
            }
        }

        /// <summary>
        /// The Revit setup a ticked DWG export uses, or null for Revit's own
        /// document settings. The file extension is .dwg either way.
        /// </summary>
        public string DwgExportSetup => ExportDwg && SelectedDwgSetup != RevitDwgDefaults ? SelectedDwgSetup : null;

        public const string RevitDwgDefaults = "Revit's default settings";

        /// <summary>
        /// Preferred name, trimmed and ignoring case, if the model has it; otherwise the model's
        /// first setup; otherwise Revit's defaults.
        /// </summary>
        string PickDwgSetup(string preferred) =>
            _model.DwgExportSetups.FirstOrDefault(n => string.Equals(n, preferred?.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? _model.DwgExportSetups.FirstOrDefault()
            ?? RevitDwgDefaults;

        public ObservableCollection<string> Reasons { get; }
        public RecipientsViewModel Recipients { get; }

        public string SelectedReason
        {
            get => _selectedReason;
            set
            {
                if (!Set(ref _selectedReason, value)) return;
                Recipients.ReasonChanged(value);
                RefreshCopyFolder();
                Changed();
            }
        }

        ProjectBinding _loadedFor;
        bool _templateEdited;
        bool _setupLoaded;
        ProfileChoicesDto _pendingProfile;

        /// <summary>Completes once the client's settings have been applied.</summary>
        public Task SetupLoaded { get; private set; } = Task.CompletedTask;

        /// <summary>
        /// The client's client-specific checks, as the destination stated them. Empty until
        /// they arrive, and for a drawing set the server holds nothing for.
        /// </summary>
        /// <remarks>
        /// These are the server's PreflightRules, parsed from the settings it served. They
        /// are never restated here: a second copy of a client's rules is a second place they
        /// are wrong, and the point of holding them next to the register is that changing
        /// them once is the whole of applying the change.
        /// </remarks>
        public PreflightRules Rules { get; private set; } = new PreflightRules();

        internal void UseDestination(IIssueDestination destination)
        {
            var transmittal = destination as ITransmittalDestination;
            if (transmittal == null)
            {
                // Not a transmittal destination: no settings, rules, copy or recipients apply, and
                // a later transmittal destination always loads afresh.
                _loadedFor = null;
                _setupLoaded = false;
                Rules = new PreflightRules();
                CopyAvailable = false;
                Recipients.MakeUnavailable();
                return;
            }
            // Same project with a clean last load: nothing is refetched. A load error forces a
            // retry.
            if (transmittal.Binding != null && transmittal.Binding.SameProjectAs(_loadedFor) && Recipients.LoadError == null) return;

            // A different project is a different address book AND a different folder to copy
            // to, so the user's copy choices are not carried across it - though a reused
            // controller is still the same host and the same token.
            if (!(transmittal.Binding?.SameProjectAs(_loadedFor) ?? false))
            {
                _copyEdited = false;
                _copyFolderEdited = false;
            }

            // Set before the fetch starts, so ApplySetupAsync captures it and a later call makes
            // this fetch's result stale.
            _loadedFor = transmittal.Binding;
            _setupLoaded = false;
            SetupLoaded = ApplySetupAsync(transmittal);
        }

        async Task ApplySetupAsync(ITransmittalDestination server)
        {
            // Compared by reference after the await, so any reassignment of _loadedFor during the
            // fetch discards this result.
            var forProject = _loadedFor;
            var setup = await Recipients.Load(server);
            if (setup == null || !ReferenceEquals(forProject, _loadedFor))
            {
                // The settings did not arrive - the fetch failed (it reports itself)
                // or the project changed under the fetch. A profile still applies
                // when the fetch failed for the same project.
                if (setup == null && ReferenceEquals(forProject, _loadedFor)) ApplyPendingProfile();
                return;
            }

            Rules = new PreflightRules
            {
                RequiredSheetFields = setup.Settings.RequiredSheetFields ?? new List<string>(),
                SheetNumberPatterns = setup.Settings.SheetNumberPatterns ?? new List<string>()
            };
            // The template is kept even when the user has ticked copying, so RefreshCopyFolder can
            // resolve it.
            _copyTemplate = setup.Settings.CopyFolderTemplate ?? "";
            CopyAvailable = true;
            if (!_copyEdited)
            {
                // An organisation whose drawings live on a portal turns the copy on by default, and
                // one whose distribution is managed elsewhere leaves it off. Off with no folder
                // configured, because there is nowhere to copy to.
                _copyToFolder = setup.Settings.CopyByDefault && _copyTemplate.Trim().Length > 0;
                Raise(nameof(CopyToFolder));
                RefreshCopyFolder();
            }

            // Reasons are often client-specific, and the server's list wins when
            // it has one. The dialog-start default is kept only if it is in
            // that list, because an issue has to carry a real reason.
            if (setup.Settings.ReasonsForIssue.Count > 0)
            {
                var keep = SelectedReason;
                Reasons.Clear();
                foreach (var r in setup.Settings.ReasonsForIssue) Reasons.Add(r);
                var restore = keep == null ? null
                    : Reasons.FirstOrDefault(r => string.Equals(r, keep, StringComparison.OrdinalIgnoreCase));
                // Clear first, so that the setter runs even when the same
                // text is selected again.
                _selectedReason = null;
                SelectedReason = restore;
                // When no reason is restored the setter sees null replaced by null and raises
                // nothing, so the view is told here.
                Raise(nameof(SelectedReason));
            }

            if (!_templateEdited && setup.Settings.FileNameTemplate.Trim().Length > 0)
            {
                FileNameTemplate = setup.Settings.FileNameTemplate;
                _templateEdited = false;  // the client's default is not the user's edit
            }

            // A resubmission is an issue the server already holds, revised and sent again,
            // and always needs a reviewer's say-so - whatever the client set by default.
            ReviewRequired = setup.Settings.ReviewRequired || ResubmissionNote != null;

            // Applied like every other default here: only while the user has not
            // chosen, and the dialog-start default read from the document stands
            // if the server names a setup this model does not have.
            if (!_dwgEdited)
            {
                _exportDwg = setup.Settings.ExportDwg;
                _selectedDwgSetup = PickDwgSetup(setup.Settings.DwgExportSetup);
                // Recipients learn whether DWG is offered whenever the flag is set directly rather
                // than through ExportDwg.
                Recipients.DwgAvailable = _exportDwg;
                Raise(nameof(ExportDwg));
                Raise(nameof(SelectedDwgSetup));
                Raise(nameof(FileNamePreview));
            }
            // Set only after the defaults above, so a profile arriving later lands on top of them.
            _setupLoaded = true;

            // A profile that was held back is applied last, so it wins over the client's defaults.
            ApplyPendingProfile();
            Changed();
        }

        /// <summary>
        /// Holds a profile's choices until the destination has answered, and
        /// applies them only if they were asked about for this project.
        /// </summary>
        internal void ApplyProfile(ProfileChoicesDto choices, ProjectBinding project)
        {
            // The latest profile replaces any held one. It is applied now only when this project's
            // settings have loaded; otherwise ApplySetupAsync applies it.
            _pendingProfile = choices;
            if (_setupLoaded && project != null && project.SameProjectAs(_loadedFor)) ApplyPendingProfile();
        }

        void ApplyPendingProfile()
        {
            var p = _pendingProfile;
            // Taken and cleared first, so a profile is applied at most once.
            _pendingProfile = null;
            if (p == null) return;
            // A blank reason leaves the current one alone. A reason missing from the list is
            // added, so the profile's reason survives a server list without it.
            if (p.ReasonForIssue.Trim().Length > 0)
            {
                var existing = Reasons.FirstOrDefault(r => string.Equals(r, p.ReasonForIssue.Trim(), StringComparison.OrdinalIgnoreCase));
                if (existing == null) Reasons.Add(existing = p.ReasonForIssue.Trim());
                SelectedReason = existing;
            }
            _exportDwg = p.ExportDwg;
            _selectedDwgSetup = PickDwgSetup(p.DwgExportSetup);
            // The profile's DWG choice counts as the user's, so later server defaults leave it
            // alone.
            _dwgEdited = true;
            Recipients.DwgAvailable = _exportDwg;
            Raise(nameof(ExportDwg));
            Raise(nameof(SelectedDwgSetup));
            Raise(nameof(FileNamePreview));
            // Without a copy destination the profile's copy choice is dropped, not stored.
            if (CopyAvailable)
            {
                _copyToFolder = p.CopyToFolder;
                _copyEdited = true;
                Raise(nameof(CopyToFolder));
                RefreshCopyFolder();
            }
            Recipients.ApplyProfile(p);
            Changed();
        }

        bool _copyAvailable;
        public bool CopyAvailable
        {
            get => _copyAvailable;
            // CopyFolderError depends on availability, so it is raised with it.
            private set { if (Set(ref _copyAvailable, value)) { Raise(nameof(CopyFolderError)); Changed(); } }
        }

        bool _copyToFolder;
        public bool CopyToFolder
        {
            get => _copyToFolder;
            // Once the user ticks or unticks, the client's CopyByDefault no longer applies.
            set { if (Set(ref _copyToFolder, value)) { _copyEdited = true; RefreshCopyFolder(); Changed(); } }
        }

        string _copyFolder = "";
        public string CopyFolder
        {
            get => _copyFolder;
            // A typed folder stops RefreshCopyFolder from replacing it until a different project
            // clears the flag.
            set { if (Set(ref _copyFolder, value ?? "")) { _copyFolderEdited = true; Raise(nameof(CopyFolderError)); Changed(); } }
        }

        /// <summary>
        /// Only checked while copying is available and ticked. CopyFolderForIssue is null unless
        /// the folder passes, and is trimmed.
        /// </summary>
        public string CopyFolderError => !CopyAvailable || !CopyToFolder ? null : IssueCopy.Problem(CopyFolder);
        public string CopyFolderForIssue => CopyAvailable && CopyToFolder && CopyFolderError == null ? CopyFolder.Trim() : null;

        string _copyTemplate = "";
        bool _copyEdited, _copyFolderEdited;

        void RefreshCopyFolder()
        {
            // A folder the user typed, or a missing project, leaves the current text alone, though
            // its error may still change with the copy choice.
            if (_copyFolderEdited || _loadedFor == null) { Raise(nameof(CopyFolderError)); return; }
            // Resolved with the reason and today's date, which is why a change of reason
            // re-resolves it.
            _copyFolder = _copyTemplate.Trim().Length == 0 ? ""
                : IssueCopy.Resolve(_copyTemplate, _loadedFor.ProjectNumber, _loadedFor.ProjectName,
                    SelectedReason ?? "", DateTime.Today);
            Raise(nameof(CopyFolder));
            Raise(nameof(CopyFolderError));
        }

        string _notes = "";
        public string Notes { get => _notes; set { Set(ref _notes, value ?? ""); } }

        bool _markRevisionIssued = true;
        public bool MarkRevisionIssued { get => _markRevisionIssued; set => Set(ref _markRevisionIssued, value); }

        bool _reviewRequired;
        /// <summary>
        /// Must a reviewer approve this issue before it goes into the register or is sent?
        /// </summary>
        /// <remarks>
        /// Set from the client's default; a resubmission always requires review.
        /// </remarks>
        public bool ReviewRequired
        {
            get => _reviewRequired;
            internal set { if (Set(ref _reviewRequired, value)) Raise(nameof(ReviewNote)); }
        }

        public string ReviewNote => !ReviewRequired ? null
            : "A reviewer approves these drawings before they go in the register or are sent. "
            + "Revit marks the revision issued once they do, the next time this model opens. "
            + "Any transmittal below goes when the issue is approved.";

        string _resubmissionNote;
        /// <summary>
        /// The submission this one replaces, or null for a first issue. Wizard-owned: the
        /// user has no say in it, because it names a record the server published.
        /// </summary>
        public string ResubmissionNote
        {
            get => _resubmissionNote;
            internal set => Set(ref _resubmissionNote, value);
        }

        string _fileNameTemplate;
        public string FileNameTemplate
        {
            get => _fileNameTemplate;
            set
            {
                if (!Set(ref _fileNameTemplate, value ?? "")) return;
                _templateEdited = true;
                Raise(nameof(FileNamePreview));
                Raise(nameof(TemplateError));
                Changed();
            }
        }

        public string TemplateError
        {
            get
            {
                // The template is parsed again on every read; a FormatException message becomes
                // the error.
                try { Naming.FileNameTemplate.Parse(FileNameTemplate); return null; }
                catch (FormatException ex) { return ex.Message; }
            }
        }

        /// <summary>
        /// How the first few file names will look, so that the {name} token is
        /// verified against the sheets being issued rather than discovered by
        /// reading the subfolder afterwards.
        /// </summary>
        public IReadOnlyList<string> FileNamePreview
        {
            get
            {
                if (TemplateError != null) return Array.Empty<string>();
                var template = Naming.FileNameTemplate.Parse(FileNameTemplate);
                var rev = _revisionCode();
                var result = new List<string>();
                // At most three names. A row that fails to render shows its number and the message
                // instead of emptying the preview.
                foreach (var row in _selectedSheets().Take(3))
                {
                    try
                    {
                        result.Add(template.Render(new SheetNameValues
                        {
                            SheetNumber = row.Number,
                            SheetName = row.Name,
                            Rev = rev,
                            ProjectNumber = _model.ProjectNumber
                        }) + (ExportDwg ? ".pdf and .dwg" : ".pdf"));
                    }
                    catch (FormatException ex) { result.Add(row.Number + ": " + ex.Message); }
                }
                // For example, five selected sheets give three names and "and 2 more".
                var more = _selectedSheets().Count - result.Count;
                if (more > 0) result.Add("and " + more + " more");
                return result;
            }
        }

        string _selectedReason;

        public override void OnEnter()
        {
            // The selected sheets may have changed since the preview was last shown.
            Raise(nameof(FileNamePreview));
        }

        /// <summary>
        /// Hint tests the same conditions in the same order and ends with Recipients.Error, which
        /// is null when nothing blocks.
        /// </summary>
        public override bool CanContinue =>
            !Recipients.IsLoading && !string.IsNullOrWhiteSpace(SelectedReason)
            && TemplateError == null && Recipients.Error == null && CopyFolderError == null;

        public override string Hint
        {
            get
            {
                if (Recipients.IsLoading) return "Loading your organisation's settings and address book.";
                if (string.IsNullOrWhiteSpace(SelectedReason)) return "Choose a reason for issue.";
                if (TemplateError != null) return "Fix the file-name template.";
                if (CopyFolderError != null) return "Fix the copy folder, or untick \"Also save a copy to a folder\".";
                return Recipients.Error;
            }
        }
    }
}
