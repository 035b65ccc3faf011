/*
 * Wraps one `SheetInfo` for the sheet list, passing its fields through and adding the list's own
 * state: selection, whether the sheet carries the revision, and its current and issue codes.
 * Placeholders cannot be selected, and a change of selection raises `SelectionChanged` for whoever
 * holds the row.
 */
using System;
using LanviMex.Core.Issues;

namespace LanviMex.Core.Wizard
{
    /// <summary>One sheet as the list shows it.</summary>
    public sealed class SheetRowViewModel : ObservableObject
    {
        public SheetRowViewModel(SheetInfo sheet) { Sheet = sheet; }

        public SheetInfo Sheet { get; }
        public long Id => Sheet.Id;
        public string Number => Sheet.Number;
        public string Name => Sheet.Name;
        public bool IsPlaceholder => Sheet.IsPlaceholder;
        public bool CanSelect => !Sheet.IsPlaceholder;
        /// <summary>
        /// A placeholder note wins over a check-out by another user.
        /// </summary>
        public string? Note => Sheet.IsPlaceholder ? "Placeholder"
            : Sheet.OwnedByOtherUser != null ? "Checked out by " + Sheet.OwnedByOtherUser : null;

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            // Selecting a placeholder stores false, and the event fires only when the stored value
            // actually changes.
            set { if (Set(ref _isSelected, value && CanSelect)) SelectionChanged?.Invoke(this, EventArgs.Empty); }
        }

        private bool _carriesRevision;
        public bool CarriesRevision
        {
            get => _carriesRevision;
            set
            {
                if (!Set(ref _carriesRevision, value)) return;
                // `ShowsCurrent` is derived from this flag, so it has to be raised here.
                Raise(nameof(ShowsCurrent));
            }
        }

        private string _currentCode = "-";
        public string CurrentCode { get => _currentCode; private set => Set(ref _currentCode, value); }

        private string _issueCode = "?";
        public string IssueCode { get => _issueCode; private set => Set(ref _issueCode, value); }

        public bool ShowsCurrent => !CarriesRevision;

        /// <summary>
        /// Empty codes fall back to the starting placeholders: `SetCodes("", "C")` gives "-" and
        /// "C".
        /// </summary>
        internal void SetCodes(string current, string issue)
        {
            CurrentCode = current.Length == 0 ? "-" : current;
            IssueCode = issue.Length == 0 ? "?" : issue;
        }

        internal event EventHandler? SelectionChanged;
    }
}
