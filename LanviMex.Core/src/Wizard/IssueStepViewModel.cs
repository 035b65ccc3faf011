/*
 * Holds the last wizard step's view state: Start and Report drive the stage and fraction while an
 * issue runs, and Finish turns the result into a state, a sheet list, a summary and transmittal
 * notes or warnings. After a successful issue, ShowCopy takes the shared-folder copy's outcome.
 * When the files were only kept on this computer and no error came back, it starts the copy in the
 * background. A retry command can run the copy again after a failure. _copyRetained, _copyWanted
 * and _copying are shared by ShowCopy, CopyAsync and the command guards, so the retry and
 * open-kept commands are refreshed whenever those fields change.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using LanviMex.Core.Issues;

namespace LanviMex.Core.Wizard
{
    public sealed class IssueStepViewModel : StepViewModel
    {
        /// <summary>
        /// openFolder may be null; every open command then stays unavailable, because each
        /// can-execute check tests it before the folder.
        /// </summary>
        public IssueStepViewModel(Action<string> openFolder)
            : base(6, "Issue")
        {
            OpenFolderCommand = new RelayCommand(
                () => openFolder?.Invoke(OutputFolder),
                () => openFolder != null && OutputFolder != null);

            OpenCopyCommand = new RelayCommand(
                () => openFolder?.Invoke(CopyFolder),
                () => openFolder != null && CopyFolder != null);

            // A successful copy clears _copyRetained, so this command turns off once the kept
            // files have reached the shared folder, and also while a copy is running.
            OpenKeptCommand = new RelayCommand(
                () => openFolder?.Invoke(_copyRetained),
                () => openFolder != null && _copyRetained != null && !_copying);

            // Retry needs the kept folder and the wanted target, which only ShowCopy sets, and no
            // copy already running; _copying is what keeps a second copy from being started
            // through this command.
            RetryCopyCommand = new RelayCommand(
                () => { CopyAsync(again: true); },
                () => _copyRetained != null && _copyWanted != null && !_copying);
        }

        // The shared-folder copy runs after the issue itself succeeds: the issue is already recorded
        // by then and must stand even if the copy does not. Its result is surfaced here, where the
        // issuer can still act on it.
        string _copyFolder;
        string _copyWarning;
        /// <summary>
        /// The local folder holding the issued files while they are not in the shared folder; null
        /// after a successful copy or after Reset.
        /// </summary>
        string _copyRetained;
        /// <summary>
        /// The shared folder the copy should reach, as given to ShowCopy; it may be null when no
        /// copy was asked for.
        /// </summary>
        string _copyWanted;
        /// <summary>
        /// True only between the start of CopyAsync and its finally block; CopyNote and the command
        /// guards read it.
        /// </summary>
        bool _copying;

        public string CopyFolder
        {
            get => _copyFolder;
            private set
            {
                // CopyNote is derived from CopyFolder, so it is raised together with it.
                if (Set(ref _copyFolder, value))
                {
                    Raise(nameof(CopyNote));
                    OpenCopyCommand.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// The finished folder wins, then the in-progress text, else null; for example, with
        /// CopyFolder null, _copying true and _copyWanted "X", the note is "Copying to X...".
        /// </summary>
        public string CopyNote => CopyFolder != null
            ? "A copy is in " + CopyFolder + "."
            : _copying ? "Copying to " + _copyWanted + "..." : null;

        public string CopyWarning
        {
            get => _copyWarning;
            private set => Set(ref _copyWarning, value);
        }

        public RelayCommand OpenCopyCommand { get; }
        public RelayCommand RetryCopyCommand { get; }
        public RelayCommand OpenKeptCommand { get; }

        /// <summary>
        /// Called by the wizard after a successful issue, with the folder that was asked for; it
        /// replaces the copy state with what the result reports.
        /// </summary>
        internal void ShowCopy(IssueResult result, string wanted)
        {
            _copyWanted = wanted;
            _copyRetained = result.CopyRetainedFolder;
            CopyFolder = result.CopyFolder;
            // The sentence about the kept files is added only when the result names a retained
            // folder.
            CopyWarning = result.CopyError == null ? null
                : "The drawings are issued, but the copy to " + wanted + " failed: " + result.CopyError
                  + (_copyRetained != null
                     ? " The files are kept on this computer in " + _copyRetained + "; try again when the folder can be reached."
                     : "");
            // Refreshed before any background copy starts, so the commands already match the new
            // kept folder.
            RefreshCopyCommands();

            // The copy has not been made yet. Carry on, with the copy running in the background,
            // rather than asking the issuer to wait.
            if (CopyFolder == null && CopyWarning == null && _copyRetained != null && wanted != null)
            {
                // CopyDone holds this first attempt's task so a caller can await it; copy errors
                // are caught inside CopyAsync and become CopyWarning.
                CopyDone = CopyAsync(again: false);
            }
        }

        // Exposed so a caller can wait for a copy that carries on in the background.
        public Task CopyDone { get; private set; } = Task.CompletedTask;

        /// <summary>
        /// Runs IssueCopy.CopyKept on a pool thread, and its return value becomes CopyFolder; again
        /// only changes the failure wording to "failed again".
        /// </summary>
        async Task CopyAsync(bool again)
        {
            if (_copyRetained == null || _copyWanted == null)
            {
                return;
            }

            // Taken before the await, so the messages name the folders this attempt used, even if
            // ShowCopy or Reset changes the fields meanwhile.
            var retained = _copyRetained;
            var wanted = _copyWanted;

            // Set before the first await, so retry and open-kept are off while the copy runs.
            _copying = true;
            Raise(nameof(CopyNote));
            RefreshCopyCommands();

            try
            {
                CopyFolder = await Task.Run(() => IssueCopy.CopyKept(retained, wanted));
                // Clearing the kept folder turns off retry and open-kept and leaves CopyNote
                // pointing at the copy.
                _copyRetained = null;
                CopyWarning = null;
            }
            catch (Exception e)
            {
                // _copyRetained is left as it was, so the retry command stays available.
                CopyWarning = "The drawings are issued, but the copy to " + wanted
                    + (again ? " failed again: " : " failed: ") + e.Message
                    + " The files are kept on this computer in " + retained + "; try again when the folder can be reached.";
            }
            finally
            {
                // Clears the flag on both paths; CopyNote is raised again because, with CopyFolder
                // still null, it would otherwise keep reading "Copying to ...".
                _copying = false;
                Raise(nameof(CopyNote));
                RefreshCopyCommands();
            }
        }

        void RefreshCopyCommands()
        {
            RetryCopyCommand.RaiseCanExecuteChanged();
            OpenKeptCommand.RaiseCanExecuteChanged();
        }

        string _destination = "";
        public string Destination
        {
            get => _destination;
            private set => Set(ref _destination, value);
        }

        string _openLabel = "Open folder";
        public string OpenLabel
        {
            get => _openLabel;
            private set => Set(ref _openLabel, value);
        }

        public RelayCommand OpenFolderCommand { get; }

        IssueState _state = IssueState.NotStarted;
        public IssueState State
        {
            get => _state;
            private set
            {
                // Setting the same state again returns here without raising the derived flags or
                // calling Changed.
                if (!Set(ref _state, value))
                    return;

                Raise(nameof(IsRunning));
                Raise(nameof(IsSucceeded));
                Raise(nameof(IsFailed));
                Changed();
            }
        }

        public bool IsRunning => State == IssueState.Running;
        public bool IsSucceeded => State == IssueState.Succeeded;
        public bool IsFailed => State == IssueState.Failed;

        string _stage = "";
        public string Stage
        {
            get => _stage;
            private set => Set(ref _stage, value);
        }

        double _fraction;
        public double Fraction
        {
            get => _fraction;
            private set => Set(ref _fraction, value);
        }

        string _outputFolder;
        public string OutputFolder
        {
            get => _outputFolder;
            private set
            {
                if (Set(ref _outputFolder, value))
                    OpenFolderCommand.RaiseCanExecuteChanged();
            }
        }

        string _error;
        public string Error
        {
            get => _error;
            private set => Set(ref _error, value);
        }

        string _resultSummary = "";
        public string ResultSummary
        {
            get => _resultSummary;
            private set => Set(ref _resultSummary, value);
        }

        public ObservableCollection<ManifestSheet> IssuedSheets { get; } = new ObservableCollection<ManifestSheet>();

        /// <summary>
        /// Used when going back from a failed issue. It clears the error and copy state and returns
        /// to NotStarted. Destination, OpenLabel, IssuedSheets and ResultSummary keep their values
        /// until the next Start or Finish.
        /// </summary>
        internal void Reset()
        {
            Error = null;
            CopyFolder = null;
            CopyWarning = null;
            _copyRetained = null;
            RefreshCopyCommands();
            Stage = "";
            Fraction = 0;
            State = IssueState.NotStarted;
        }

        /// <summary>
        /// Destination is kept because Finish writes it into ResultSummary; ResultIsLink picks the
        /// button label.
        /// </summary>
        internal void Start(IIssueDestination destination)
        {
            Destination = destination.Description;
            OpenLabel = destination.ResultIsLink ? "Open register" : "Open folder";
            Stage = "Starting";
            Fraction = 0;
            State = IssueState.Running;
        }

        internal void Report(IssueProgress progress)
        {
            Stage = progress.Stage;
            Fraction = progress.Fraction;
        }

        string _transmittalNote;
        string _transmittalWarning;

        public string TransmittalNote
        {
            get => _transmittalNote;
            private set => Set(ref _transmittalNote, value);
        }

        public string TransmittalWarning
        {
            get => _transmittalWarning;
            private set => Set(ref _transmittalWarning, value);
        }

        /// <summary>
        /// The transmittal text is worked out only for a succeeded issue that has an outcome. The
        /// branches run in order: held, then a review send that was not sent, then a resend, then a
        /// fresh send, else a failure warning.
        /// </summary>
        internal void Finish(IssueResult result, TransmittalOutcome transmittal = null, bool sentForReview = false)
        {
            TransmittalNote = null;
            TransmittalWarning = null;

            if (result.Succeeded && transmittal != null)
            {
                if (transmittal.Held)
                {
                    TransmittalNote = "The transmittal goes once a reviewer approves the issue.";
                }
                else if (sentForReview && !transmittal.Sent)
                {
                    // The transmittal was not kept, so this must not say one went.
                    TransmittalWarning = "The drawings went to a reviewer, but the transmittal was not kept: "
                                         + transmittal.Error;
                }
                else if (transmittal.Sent && transmittal.AlreadySent)
                {
                    // The transmittal went on an earlier attempt at this issue.
                    TransmittalNote = "Transmittal " + transmittal.Number + " had already been sent on an earlier attempt.";

                    // NotSentTo names those added after the earlier send; for example, ["A", "B"]
                    // gives "It went before you added A, B, so they were not sent it."
                    if (transmittal.NotSentTo.Count > 0)
                    {
                        TransmittalWarning = "It went before you added " + string.Join(", ", transmittal.NotSentTo)
                                             + ", so they were not sent it. Send it to them from the project's register.";
                    }
                }
                else if (transmittal.Sent)
                {
                    // A null RecipientCount drops the count; 1 gives " sent to 1 person." and 3
                    // gives " sent to 3 people.".
                    TransmittalNote = "Transmittal " + transmittal.Number
                        + (transmittal.RecipientCount == null ? " sent."
                           : transmittal.RecipientCount == 1 ? " sent to 1 person."
                           : " sent to " + transmittal.RecipientCount + " people.");
                }
                else
                {
                    // The issue is still issued; only the paper trail is missing.
                    TransmittalWarning = "The drawings are issued, but the transmittal did not go: " + transmittal.Error
                                         + " You can send it from the project's register.";
                }
            }

            // A succeeded result without a manifest also falls to the failure branch, showing
            // result.Error or the fallback text.
            if (result.Succeeded && result.Manifest != null)
            {
                // Cleared first so a later Finish does not add to an earlier attempt's sheets.
                IssuedSheets.Clear();
                foreach (var sheet in result.Manifest.Sheets)
                    IssuedSheets.Add(sheet);

                var count = result.Manifest.Sheets.Count;
                // For example, 2 sheets with the reason "For review" to destination "D", not sent
                // for review, give "2 sheets issued for review to D.".
                ResultSummary = (count == 1 ? "1 sheet" : count + " sheets")
                    + (sentForReview ? " sent for review " : " issued ")
                    + result.Manifest.IssueReason.ToLowerInvariant()
                    + " to " + Destination + "."
                    + (sentForReview ? " They go in the register once a reviewer approves them." : "");

                if (sentForReview)
                {
                    // Overrides the label Start chose, since the result is the issue under review.
                    OpenLabel = "Open the issue";
                }

                // Set before State, and its setter re-queries OpenFolderCommand, so the open
                // button can be used as soon as success is shown.
                OutputFolder = result.OutputFolder;
                Fraction = 1;
                Stage = "Done";
                State = IssueState.Succeeded;
            }
            else
            {
                Error = result.Error ?? "The issue failed for an unknown reason.";
                Stage = "Failed";
                State = IssueState.Failed;
            }
        }

        /// <summary>
        /// Next is also barred on this step by the wizard, so this step is left only through Back.
        /// </summary>
        public override bool CanContinue => false;
    }
}
