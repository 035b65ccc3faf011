/*
 * Runs the six-step issue wizard. It builds the step view models from one model snapshot, tracks
 * the current step index, and moves between steps through Back, Next and GoTo. Next on the checks
 * step builds an IssuePlan from the steps' choices and runs it on the calling thread through the
 * executor, pumping the UI on each progress report. It then passes the result and the transmittal
 * outcome to the issue step. The constructor wires step, revision and profile events, so any step
 * change refreshes Back and Next. Because the plan's issue id stays fixed while the plan's key
 * does, building the plan for the checks and again for the issue gives one id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanviMex.Core.Issues;
using LanviMex.Core.Server;

namespace LanviMex.Core.Wizard
{
    public sealed class WizardViewModel : ObservableObject
    {
        readonly ModelSnapshot _model;
        readonly IIssueExecutor _executor;
        readonly Resubmission _resubmission;
        /// <summary>
        /// Indexes Steps; only GoTo changes it, and Back and Next both go through GoTo.
        /// </summary>
        int _currentIndex;

        public WizardViewModel(
            ModelSnapshot model,
            IIssueDestination local,
            IIssueExecutor executor,
            WizardOptions options = null,
            Action<string> openFolder = null,
            IServerSession session = null)
        {
            _model = model;
            _executor = executor;
            // Without options the defaults apply, which means no resubmission.
            options = options ?? new WizardOptions();

            Project = new ProjectStepViewModel(model, local, session);
            Revision = new RevisionStepViewModel(model);
            Sheets = new SheetsStepViewModel(model);
            // Details gets delegates rather than values, so it reads the sheet selection and
            // revision code as they are when it asks.
            Details = new DetailsStepViewModel(model, options,
                () => Sheets.SelectedSheets,
                () => RevisionCodeForPreview());
            Checks = new ChecksStepViewModel(() => RunChecks());
            Issue = new IssueStepViewModel(openFolder);

            Steps = new StepViewModel[] { Project, Revision, Sheets, Details, Checks, Issue };

            SaveProfile = new SaveProfileViewModel(
                Project.Profiles,
                () => BuildProfileChoices(),
                () => ProfileRevisionNote());

            // Choosing a profile applies it over the revision, sheets and details steps.
            Project.Profiles.Chosen += (_, profile) => ApplyProfile(profile);

            // Back is barred on the first step, and on the issue step unless the issue failed, so
            // a running or succeeded issue cannot be left.
            BackCommand = new RelayCommand(Back, () => _currentIndex > 0 && !(CurrentStep == Issue && !Issue.IsFailed));
            // Next is never enabled on the issue step; on other steps the step's CanContinue
            // decides.
            NextCommand = new RelayCommand(Next, () => CurrentStep != Issue && CurrentStep.CanContinue);

            foreach (var step in Steps)
            {
                step.StateChanged += (_, __) => RefreshCommands();
            }

            // The revision decides which sheets are preselected.
            Revision.SelectionChanged += (_, __) => Sheets.PreselectFor(Revision.EffectiveExisting);

            // Run once here so the sheets start preselected for the initial revision without
            // waiting for a selection change.
            Sheets.PreselectFor(Revision.EffectiveExisting);

            _resubmission = options.Resubmission;
            if (_resubmission != null)
            {
                // Applied after the preselection, so the resubmitted sheet choice replaces it.
                StartFrom(_resubmission);
            }

            Project.IsCurrent = true;
        }

        // Opens on the issue being resubmitted, with its revision, sheets and reason already chosen.
        void StartFrom(Resubmission resubmission)
        {
            // If the revision is not in the model, the sheets stay as preselected, but the reason
            // and note are still applied.
            var revision = _model.Revisions.FirstOrDefault(r => r.UniqueId == resubmission.RevisionUniqueId);
            if (revision != null)
            {
                Revision.CreateNew = false;
                Revision.SelectedRevision = revision;

                // Numbers match without regard to case; a sheet that cannot be selected stays
                // unselected even if it is listed.
                var numbers = new HashSet<string>(resubmission.SheetNumbers, StringComparer.OrdinalIgnoreCase);
                foreach (var sheet in Sheets.AllSheets)
                {
                    sheet.IsSelected = sheet.CanSelect && numbers.Contains(sheet.Number);
                }
            }

            // An empty reason keeps the default. A reason missing from the list is added first, so
            // the First call below always finds it.
            if (resubmission.IssueReason.Length > 0)
            {
                if (!Details.Reasons.Any(r => string.Equals(r, resubmission.IssueReason, StringComparison.OrdinalIgnoreCase)))
                {
                    Details.Reasons.Add(resubmission.IssueReason);
                }
                Details.SelectedReason = Details.Reasons.First(r => string.Equals(r, resubmission.IssueReason, StringComparison.OrdinalIgnoreCase));
            }

            Details.ResubmissionNote = "Resubmitting at the same revision. " + resubmission.Feedback;
            // A resubmission always asks for review.
            Details.ReviewRequired = true;
        }

        void ApplyProfile(IssueProfileDto profile)
        {
            var c = profile.Choices;

            // Only a non-blank description starts a new revision, dated today in the short date
            // format; otherwise the revision choice is left as it is.
            if (c.RevisionDescription.Trim().Length > 0)
            {
                Revision.CreateNew = true;
                Revision.NewDescription = c.RevisionDescription.Trim();
                Revision.NewDate = DateTime.Today.ToString("d");
            }

            // A blank sheet set name becomes null and missing numbers become an empty list before
            // selecting.
            Sheets.SelectForProfile(profile.Name, string.IsNullOrWhiteSpace(c.SheetSetName) ? null : c.SheetSetName.Trim(), c.SheetNumbers ?? new List<string>());
            Details.ApplyProfile(c, Project.Destination?.Binding);
        }

        ProfileChoicesDto BuildProfileChoices()
        {
            var selected = Sheets.SelectedSheets;
            // The ids go in a set for the match below. A sheet set matches when its count is the
            // same and every id is picked; for example, set {1,2} matches picks {2,1} but not
            // {1,2,3}.
            var ids = new HashSet<long>(selected.Select(s => s.Id));

            // Saving the issue as a sheet set saves the choice with it; otherwise keep a name only if
            // the picked sheets are exactly an existing set's.
            string sheetSetName = Sheets.SaveAsSheetSet && Sheets.NewSheetSetName.Trim().Length > 0
                ? Sheets.NewSheetSetName.Trim()
                : _model.SheetSets.FirstOrDefault(s => s.SheetIds.Count == ids.Count && s.SheetIds.All(ids.Contains))?.Name;

            // CopyToFolder is saved as true only when copying is both available and chosen.
            var choices = new ProfileChoicesDto
            {
                RevisionDescription = Revision.CreateNew ? Revision.NewDescription.Trim() : "",
                SheetSetName = sheetSetName,
                SheetNumbers = selected.Select(s => s.Number).ToList(),
                ReasonForIssue = Details.SelectedReason ?? "",
                ExportDwg = Details.ExportDwg,
                DwgExportSetup = Details.DwgExportSetup,
                CopyToFolder = Details.CopyAvailable && Details.CopyToFolder
            };
            Details.Recipients.FillProfile(choices);
            return choices;
        }

        /// <summary>
        /// Shown when saving a profile, to explain what the profile will do with the revision.
        /// </summary>
        string ProfileRevisionNote()
        {
            if (!Revision.CreateNew || Revision.NewDescription.Trim().Length == 0)
            {
                return "The profile leaves the revision to choose each time, because this issue uses an existing one.";
            }
            return "Each time the profile is used it starts a new revision, \"" + Revision.NewDescription.Trim() + "\", dated that day.";
        }

        public SaveProfileViewModel SaveProfile { get; }

        public ProjectStepViewModel Project { get; }
        public RevisionStepViewModel Revision { get; }
        public SheetsStepViewModel Sheets { get; }
        public DetailsStepViewModel Details { get; }
        public ChecksStepViewModel Checks { get; }
        public IssueStepViewModel Issue { get; }

        public IReadOnlyList<StepViewModel> Steps { get; }

        public RelayCommand BackCommand { get; }
        public RelayCommand NextCommand { get; }

        /// <summary>
        /// Invoked on this thread while the issue runs, so the screen can update between progress
        /// reports; it may be null.
        /// </summary>
        public Action UiPump { get; set; }

        public string ModelTitle => _model.Title;

        /// <summary>
        /// For example, number "P1" with name "Tower" gives "P1 Tower"; without a number the title
        /// is used.
        /// </summary>
        public string ProjectLabel => string.IsNullOrWhiteSpace(_model.ProjectNumber)
            ? _model.Title
            : _model.ProjectNumber + (string.IsNullOrWhiteSpace(_model.ProjectName) ? "" : " " + _model.ProjectName);

        public StepViewModel CurrentStep => Steps[_currentIndex];

        public bool IsBusy => Issue.IsRunning;
        public bool IsFinished => Issue.IsSucceeded || Issue.IsFailed;
        public bool CanRetry => Issue.IsFailed;

        public string NextLabel => CurrentStep == Checks ? "Issue" : "Next";

        /// <summary>
        /// Indexes out of range, or equal to the current one, are ignored. Moving forward marks
        /// every step passed as complete; going from 1 to 4 marks 1, 2 and 3. Moving back marks
        /// nothing.
        /// </summary>
        public void GoTo(int index)
        {
            if (index < 0 || index >= Steps.Count || index == _currentIndex)
                return;

            CurrentStep.IsCurrent = false;

            // Anything behind where we are going has been done once and need not wait its turn again.
            for (var i = _currentIndex; i < index; i++)
                Steps[i].IsComplete = true;

            _currentIndex = index;
            CurrentStep.IsCurrent = true;

            // Details takes the destination each time it is entered, because the project step can
            // change it in between.
            if (CurrentStep == Details)
                Details.UseDestination(Project.Destination);

            CurrentStep.OnEnter();

            Raise(nameof(CurrentStep));
            Raise(nameof(NextLabel));
            RefreshCommands();
        }

        /// <summary>
        /// Called by the checks and again when issuing. Parts that only a server issue uses stay
        /// null for local issues, and the revision is not marked issued when a server issue needs
        /// review.
        /// </summary>
        public IssuePlan BuildPlan()
        {
            var plan = new IssuePlan
            {
                SheetIds = Sheets.SelectedSheets.Select(s => s.Id).ToList(),
                NewSheetSetName = Sheets.SaveAsSheetSet && Sheets.NewSheetSetName.Trim().Length > 0 ? Sheets.NewSheetSetName.Trim() : null,
                ReasonForIssue = Details.SelectedReason ?? "",
                Notes = Details.Notes.Trim(),
                FileNameTemplate = Details.FileNameTemplate,
                MarkRevisionIssued = Details.MarkRevisionIssued && !(Project.UseServer && Details.ReviewRequired),
                ResubmitOf = Project.UseServer ? _resubmission?.ServerIssueId : null,
                ExportDwg = Details.ExportDwg, DwgExportSetup = Details.DwgExportSetup,
                Transmittal = Project.UseServer ? Details.Recipients.BuildRequest() : null,
                CopyFolder = Project.UseServer ? Details.CopyFolderForIssue : null
            };

            if (Revision.CreateNew)
            {
                plan.NewRevision = new NewRevisionSpec
                {
                    Description = Revision.NewDescription.Trim(),
                    Date = Revision.NewDate.Trim(),
                    SequenceId = Revision.SelectedSequence?.Id
                };
            }
            else
            {
                plan.ExistingRevisionId = Revision.SelectedRevision?.Id;
            }

            // Set last because the id is derived from the rest of the plan.
            plan.IssueId = IssueIdFor(plan);

            return plan;
        }

        // The id of the issue being planned. It stays the same while the plan's key does, so going
        // back and building the checks again do not look like a new issue each time; a change to
        // the key gives a new id.
        string _issueIdPlanKey;
        string _issueId = Guid.NewGuid().ToString("N");

        string IssueIdFor(IssuePlan plan)
        {
            // For example, existing revision 12 with sheets 5 and 3, reason R, template T and no
            // new set, as PDF, to a local destination, gives "12|3,5|R|T||pdf|local".
            var key = string.Join("|",
                plan.ExistingRevisionId?.ToString() ?? ("new:" + plan.NewRevision?.Description + ":" + plan.NewRevision?.Date + ":" + plan.NewRevision?.SequenceId),
                string.Join(",", plan.SheetIds.OrderBy(id => id)),        // the sheets, not how they were picked
                plan.ReasonForIssue,
                plan.FileNameTemplate,
                plan.NewSheetSetName ?? "",
                plan.ExportDwg ? "dwg:" + plan.DwgExportSetup : "pdf",
                Project.UseServer ? "server:" + Project.SelectedProject?.Id : "local");

            if (key != _issueIdPlanKey)
            {
                // The first key keeps the id the field started with; only a later change of key
                // makes a new one.
                if (_issueIdPlanKey != null)
                {
                    _issueId = Guid.NewGuid().ToString("N");
                }
                _issueIdPlanKey = key;
            }

            return _issueId;
        }

        void Back()
        {
            // Leaving a failed issue resets the issue step, so it can be run again from the
            // checks.
            if (CurrentStep == Issue && Issue.IsFailed)
            {
                Issue.Reset();
                Raise(nameof(IsFinished));
                Raise(nameof(CanRetry));
            }

            GoTo(_currentIndex - 1);
        }

        void Next()
        {
            // On the checks step, Next runs the issue instead of moving on.
            if (CurrentStep == Checks)
            {
                RunIssue();
                return;
            }

            GoTo(_currentIndex + 1);

            // GoTo has already called the checks step's OnEnter by this point, and the summary
            // reads the checks' results.
            if (CurrentStep == Checks)
            {
                Checks.SetSummary(ChecksSummary());
                SaveProfile.Refresh();
            }
        }

        void RunIssue()
        {
            var plan = BuildPlan();
            // Only warning-level results go with the plan.
            plan.Warnings = Checks.Results
                .Where(r => r.Severity == CheckSeverity.Warning)
                .ToList();

            // The destination is captured once, before the screen changes.
            var destination = Project.Destination;

            // The transmittal goes with the issue to the server.
            var transmitter = destination as ITransmittalDestination;
            if (transmitter != null)
            {
                // Given the transmittal request before Execute, so it goes with the issue.
                transmitter.Transmittal = plan.Transmittal;
            }

            // The screen moves to the issue step and is pumped before Execute, which does not
            // return until the issue ends.
            GoTo(Steps.Count - 1);
            Issue.Start(destination);
            Raise(nameof(IsBusy));
            UiPump?.Invoke();

            IssueResult result;
            try
            {
                result = _executor.Execute(plan, destination, progress =>
                {
                    Issue.Report(progress);
                    UiPump?.Invoke();
                });
            }
            catch (Exception ex)
            {
                // An exception becomes a failed result, so the issue step still reaches a finished
                // state.
                result = IssueResult.Failure(ex.Message);
            }

            // The outcome is passed only when a transmittal was planned; review counts only for a
            // succeeded issue.
            Issue.Finish(result, plan.Transmittal != null ? transmitter?.TransmittalOutcome : null,
                         result.Succeeded && (transmitter?.SentForReview ?? false));

            if (result.Succeeded)
            {
                // Only a succeeded issue reaches the copy step.
                Issue.ShowCopy(result, plan.CopyFolder);
            }

            Raise(nameof(IsBusy));
            Raise(nameof(IsFinished));
            Raise(nameof(CanRetry));
            RefreshCommands();
        }

        IReadOnlyList<CheckResult> RunChecks()
        {
            var destination = Project.Destination;

            // A missing destination, or a history that cannot be read, gives one blocking result
            // instead of running the preflight.
            if (destination == null)
            {
                return new[]
                {
                    new CheckResult(CheckSeverity.Block, "no-destination", "Go back to the first step and choose where the issue goes.")
                };
            }

            IReadOnlyList<IssuedSheetRecord> issued;
            try
            {
                issued = destination.ForProject(_model.ProjectKey);
            }
            catch (Exception ex)
            {
                return new[]
                {
                    new CheckResult(CheckSeverity.Block, "history-unreadable",
                        "LanviMex could not read the record of earlier issues, so it cannot check for repeats: " + ex.Message)
                };
            }

            // The details step's rules apply only to server issues.
            return Preflight.Run(_model, BuildPlan(), issued, Project.UseServer ? Details.Rules : null);
        }

        string ChecksSummary()
        {
            var count = Sheets.SelectedCount;
            var sheets = count == 1 ? "1 sheet" : count + " sheets";

            // For example, 3 sheets for "For construction" give "Ready to issue 3 sheets for
            // construction, under ..., to ...", followed by the sending text and, if there are
            // results, the warnings line.
            return Checks.HasBlocks
                ? "Fix these before issuing."
                : "Ready to issue "
                  + sheets
                  + " " + (Details.SelectedReason ?? "").ToLowerInvariant()
                  + ", under " + Revision.Summary + ", to " + Project.Destination?.Description + "."
                  + SendingSummary()
                  + (Checks.Results.Count > 0 ? " Look over the warnings below; they don't stop the issue." : "");
        }

        string SendingSummary()
        {
            if (!Project.UseServer)
            {
                return "";
            }
            // With no request the count is 0 and nothing is added.
            var count = Details.Recipients.BuildRequest()?.Recipients.Count ?? 0;
            return count == 1 ? " A transmittal goes to 1 person." : count > 1 ? " A transmittal goes to " + count + " people." : "";
        }

        string RevisionCodeForPreview()
        {
            // With no EffectiveExisting revision there is no code to preview, so "?" is shown.
            var revision = Revision.EffectiveExisting;
            if (revision == null)
            {
                return "?";
            }

            // With per-sheet numbering there is no single code to show.
            return _model.PerSheetNumbering ? "?" : revision.Code;
        }

        /// <summary>
        /// Lets the UI re-query both commands after any step or issue change.
        /// </summary>
        void RefreshCommands()
        {
            BackCommand.RaiseCanExecuteChanged();
            NextCommand.RaiseCanExecuteChanged();
        }
    }
}
