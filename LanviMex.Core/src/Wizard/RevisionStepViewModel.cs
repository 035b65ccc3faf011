using System;
using System.Collections.ObjectModel;
using System.Linq;
using LanviMex.Core.Issues;

namespace LanviMex.Core.Wizard
{
    /// <summary>
    /// What this issue is: a new revision, or more sheets on one already issued
    /// (adding a sheet six weeks after the revision went out is routine, not an error).
    /// </summary>
    public sealed class RevisionStepViewModel : StepViewModel
    {
        public ObservableCollection<RevisionInfo> ExistingRevisions { get; }
        public ObservableCollection<SequenceInfo> Sequences { get; }
        public bool PerSheetNumbering { get; }
        public bool HasExistingRevisions => ExistingRevisions.Count > 0;

        public RevisionStepViewModel(ModelSnapshot model) : base(2, "Revision")
        {
            PerSheetNumbering = model.PerSheetNumbering;
            ExistingRevisions = new ObservableCollection<RevisionInfo>(
                model.Revisions.OrderByDescending(r => r.Order));
            Sequences = new ObservableCollection<SequenceInfo>(model.Sequences);
            // The date is a free-text string in the current culture's short date form.
            _newDate = DateTime.Today.ToString("d", System.Globalization.CultureInfo.CurrentCulture);

            // Default to an open revision if there is one; otherwise a new one
            var open = model.Revisions.Where(r => !r.Issued).OrderByDescending(r => r.Order).FirstOrDefault();
            // The newest unissued revision is preferred. Failing that, the newest revision is kept
            // as the choice for "existing". A new revision is the default only when no revision is
            // open.
            _selectedRevision = open ?? ExistingRevisions.FirstOrDefault();
            _createNew = open == null;

            // Default the sequence to the one we used last, else the first
            var lastSequence = model.Revisions.OrderByDescending(r => r.Order).Select(r => r.SequenceId).FirstOrDefault(id => id != null);
            _selectedSequence = Sequences.FirstOrDefault(s => s.Id == lastSequence) ?? Sequences.FirstOrDefault();
        }

        private bool _createNew;
        public bool CreateNew
        {
            get => _createNew;
            // SelectionChanged fires only for CreateNew and SelectedRevision. Description, date
            // and sequence do not raise it.
            set { if (!Set(ref _createNew, value)) return; Raise(nameof(UseExisting)); Changed(); SelectionChanged?.Invoke(this, EventArgs.Empty); }
        }
        public bool UseExisting { get => !_createNew; set => CreateNew = !value; }

        private RevisionInfo? _selectedRevision;
        public RevisionInfo? SelectedRevision
        {
            get => _selectedRevision;
            set { if (!Set(ref _selectedRevision, value)) return; Changed(); SelectionChanged?.Invoke(this, EventArgs.Empty); }
        }

        private string _newDescription = "";
        /// <summary>
        /// Null becomes "". A description of only spaces still blocks Next, because CanContinue
        /// trims it.
        /// </summary>
        public string NewDescription { get => _newDescription; set { if (Set(ref _newDescription, value ?? "")) Changed(); } }

        private string _newDate;
        /// <summary>
        /// The date does not affect CanContinue, so Changed is not raised.
        /// </summary>
        public string NewDate { get => _newDate; set => Set(ref _newDate, value ?? ""); }

        private SequenceInfo? _selectedSequence;
        public SequenceInfo? SelectedSequence { get => _selectedSequence; set => Set(ref _selectedSequence, value); }

        /// <summary>Null when creating new; otherwise the existing one.</summary>
        public RevisionInfo? EffectiveExisting => CreateNew ? null : SelectedRevision;

        public event EventHandler? SelectionChanged;

        public override bool CanContinue
            => CreateNew ? NewDescription.Trim().Length > 0 : SelectedRevision != null;

        /// <summary>Why Next is off, when it is - nothing says why otherwise.</summary>
        public override string? Hint => CanContinue ? null
            : (CreateNew ? "Give the new revision a description." : "Choose a revision.");

        public string Summary =>
            CreateNew
                ? "New revision: " + NewDescription.Trim() + (SelectedSequence != null ? " (" + SelectedSequence.Name + ")" : "")
                : SelectedRevision?.Label ?? "";
    }
}
