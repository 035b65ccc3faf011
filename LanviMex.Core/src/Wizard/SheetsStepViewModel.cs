/*
 * Shows every sheet in the model as a selectable row sorted by number, alongside the model's sheet
 * sets, and allows the wizard to continue once at least one sheet is chosen. Selections come from
 * the rows themselves, the commands, a revision preselect or a profile. Bulk changes set
 * _suppressCount so that each row's SelectionChanged event does not recount, and then call
 * SelectionUpdated once. Each row also gets the revision codes it displays, worked out from the
 * sheet, the model's revisions and its numbering mode.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using LanviMex.Core.Issues;

namespace LanviMex.Core.Wizard
{
    /// <summary>
    /// Which sheets carry this issue, and how they are grouped.
    /// </summary>
    public sealed class SheetsStepViewModel : StepViewModel
    {
        /// <summary>
        /// Kept after construction for sheet-set lookup, revision codes and the numbering mode.
        /// </summary>
        readonly ModelSnapshot _model;

        public ObservableCollection<SheetRowViewModel> AllSheets { get; }
        public ObservableCollection<SheetSetInfo> SheetSets { get; }
        public bool HasSheetSets => SheetSets.Count > 0;

        public RelayCommand AddSheetSetCommand { get; }
        public RelayCommand SelectVisibleCommand { get; }
        public RelayCommand ClearCommand { get; }

        public SheetsStepViewModel(ModelSnapshot model) : base(3, "Sheets")
        {
            _model = model;
            // The ordinal sort places "A-10" before "A-2", because '1' sorts below '2'.
            AllSheets = new ObservableCollection<SheetRowViewModel>(model.Sheets
                .OrderBy(s => s.Number, StringComparer.OrdinalIgnoreCase)
                .Select(s => new SheetRowViewModel(s)));
            // Every row reports its own toggles here. The rows are created only in this
            // constructor, so these handlers cover every row the step has.
            foreach (var row in AllSheets) row.SelectionChanged += (_, _) => SelectionUpdated();

            SheetSets = new ObservableCollection<SheetSetInfo>(model.SheetSets
                .OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase));

            // The command is enabled only while a sheet set is chosen. The SelectedSheetSet setter
            // re-raises CanExecute when that changes.
            AddSheetSetCommand = new RelayCommand(AddSelectedSheetSet, () => SelectedSheetSet != null);
            // Select acts only on the filtered rows, while Clear deselects every row, including
            // rows hidden by the filter.
            SelectVisibleCommand = new RelayCommand(() => SetSelection(VisibleSheets, true));
            ClearCommand = new RelayCommand(() => SetSelection(AllSheets, false));
        }

        /// <summary>
        /// What the list display shows: the filtered sheets, or all of them.
        /// </summary>
        public IEnumerable<SheetRowViewModel> VisibleSheets => _filter.Trim().Length == 0
            ? AllSheets
            : AllSheets.Where(r => r.Number.IndexOf(_filter.Trim(), StringComparison.OrdinalIgnoreCase) >= 0
                                   || r.Name.IndexOf(_filter.Trim(), StringComparison.OrdinalIgnoreCase) >= 0).ToList();

        string _filter = "";
        public string Filter
        {
            get => _filter;
            // VisibleSheets is rebuilt from _filter on every read, so raising its name is all a
            // filter change needs.
            set { if (Set(ref _filter, value ?? "")) Raise(nameof(VisibleSheets)); }
        }

        // ----- choosing sheets ------------------------------------------

        SheetSetInfo _selectedSheetSet;
        public SheetSetInfo SelectedSheetSet
        {
            get => _selectedSheetSet;
            set { if (Set(ref _selectedSheetSet, value)) AddSheetSetCommand.RaiseCanExecuteChanged(); }
        }

        bool _saveAsSheetSet;
        public bool SaveAsSheetSet
        {
            get => _saveAsSheetSet;
            set { if (Set(ref _saveAsSheetSet, value)) Changed(); }
        }

        string _newSheetSetName = "";
        public string NewSheetSetName
        {
            get => _newSheetSetName;
            set { if (Set(ref _newSheetSetName, value ?? "")) Changed(); }
        }

        public List<SheetRowViewModel> SelectedSheets => AllSheets.Where(r => r.IsSelected).ToList();

        public int SelectedCount => AllSheets.Count(r => r.IsSelected);
        public string SelectionSummary => SelectedCount == 1 ? "1 sheet selected" : SelectedCount + " sheets selected";

        /// <summary>
        /// For example, with 4 sheets selected, SaveAsSheetSet ticked and a name of "  ", the step
        /// blocks and Hint asks for a name.
        /// </summary>
        public override bool CanContinue => SelectedCount > 0 && (!SaveAsSheetSet || NewSheetSetName.Trim().Length > 0);

        public override string Hint
        {
            get
            {
                if (SelectedCount == 0) return "Select at least one sheet.";
                if (SaveAsSheetSet && NewSheetSetName.Trim().Length == 0) return "Name the new sheet set.";
                return null;
            }
        }

        /// <summary>
        /// Selects everything already carrying this revision, so that only the
        /// deltas remain as decisions for the user.
        /// </summary>
        public void PreselectFor(RevisionInfo revision)
        {
            // Every row is rewritten: a row is selected exactly when it carries the revision, so
            // earlier picks are replaced. A null revision deselects everything and blanks the
            // codes.
            _suppressCount = true;
            foreach (var row in AllSheets)
            {
                var carries = revision != null && row.Sheet.RevisionIds.Contains(revision.Id);
                row.CarriesRevision = carries;
                row.IsSelected = carries;
                row.SetCodes(CodeOnSheet(row.Sheet, row.Sheet.CurrentRevisionId), IssueCodeOf(row.Sheet, revision, carries));
            }
            // Row codes have just changed, so the note that depends on them is re-raised.
            Raise(nameof(CodeNote));
            _suppressCount = false;
            SelectionUpdated();
        }

        /// <summary>
        /// Says so when any row shows "?", because that is a code Revit, not
        /// this tool, gives a revision that has not been issued yet.
        /// </summary>
        public string CodeNote
        {
            get
            {
                return AllSheets.Any(r => r.IssueCode == "?")
                    ? "? is a code Revit assigns when the revision is added to the sheet."
                    : null;
            }
        }

        string CodeOnSheet(SheetInfo sheet, long? revisionId)
        {
            // If the sheet has its own code for this revision, that code wins. Otherwise,
            // per-sheet numbering yields "" and document-wide numbering uses the model's code. An
            // id the model does not know also yields "".
            if (revisionId == null) return "";
            if (sheet.RevisionCodes.TryGetValue(revisionId.Value, out var code)) return code;
            // With document-wide numbering every sheet shows the same code,
            // so the model's value is used.
            return _model.PerSheetNumbering
                ? ""
                : _model.Revisions.FirstOrDefault(r => r.Id == revisionId)?.Code ?? "";
        }

        string IssueCodeOf(SheetInfo sheet, RevisionInfo revision, bool carries)
        {
            if (revision == null) return "";
            // Under per-sheet numbering, a sheet not yet carrying the revision has no code for it,
            // so the issue code is left blank.
            if (carries) return CodeOnSheet(sheet, revision.Id);
            // With one code for the document, the next issue is already on the model.
            return _model.PerSheetNumbering ? "" : revision.Code;
        }

        string _profileNote;
        /// <summary>What the last profile did about sheets that no longer exist.</summary>
        public string ProfileNote { get => _profileNote; private set => Set(ref _profileNote, value); }

        /// <summary>
        /// Selects the sheets a profile names. Numbers the model lacks are reported
        /// on the step rather than hidden, because a profile can still be right
        /// about a drawing that was renumbered.
        /// </summary>
        internal void SelectForProfile(string name, string sheetSetName, IReadOnlyList<string> sheetNumbers)
        {
            // The set is matched by name, ignoring case. A null name or an unmatched name falls
            // back to the sheet numbers.
            var setSheets = sheetSetName == null ? null
                : _model.SheetSets.FirstOrDefault(s => string.Equals(s.Name, sheetSetName, StringComparison.OrdinalIgnoreCase));

            var rows = new List<SheetRowViewModel>();
            var notFound = new List<string>();
            if (setSheets != null)
            {
                // When a set matches, sheetNumbers is ignored and notFound stays empty. Set ids
                // without a row in AllSheets are dropped without a note.
                var ids = new HashSet<long>(setSheets.SheetIds);
                rows = AllSheets.Where(r => ids.Contains(r.Id)).ToList();
            }
            else
            {
                var wanted = new HashSet<string>(sheetNumbers, StringComparer.OrdinalIgnoreCase);
                rows = AllSheets.Where(r => wanted.Contains(r.Number)).ToList();
                // Each requested number with no matching row, ignoring case, is listed; a number
                // repeated in the profile is listed each time.
                notFound = sheetNumbers.Where(n => AllSheets.All(r => !string.Equals(r.Number, n, StringComparison.OrdinalIgnoreCase))).ToList();
            }

            // Everything is cleared first so that the profile replaces the selection rather than
            // adding to it. Rows that cannot be selected are skipped here and counted as
            // placeholders below.
            SetSelection(AllSheets, false);
            SetSelection(rows.Where(r => r.CanSelect), true);

            var notes = new List<string>();
            if (sheetSetName != null && setSheets == null)
                notes.Add("This model has no sheet set called \"" + sheetSetName + "\", so the profile's sheets were picked by number.");
            // For example, 12 missing numbers give "12 sheets in the profile aren't in this
            // model:" followed by the first ten and " and more".
            if (notFound.Count > 0)
                notes.Add((notFound.Count == 1 ? "1 sheet" : notFound.Count + " sheets")
                    + " in the profile aren't in this model: " + string.Join(", ", notFound.Take(10))
                    + (notFound.Count > 10 ? " and more" : "") + ".");
            var placeholders = rows.Count(r => !r.CanSelect);
            if (placeholders > 0)
                notes.Add(placeholders == 1 ? "1 placeholder sheet was left out." : placeholders + " placeholder sheets were left out.");

            // The profile is named only when there is nothing else to report.
            ProfileNote = notes.Count == 0
                ? "Selected from the profile \"" + name + "\"."
                : string.Join(" ", notes);
        }

        void AddSelectedSheetSet()
        {
            if (SelectedSheetSet == null) return;
            // Rows already selected outside the set are not touched.
            var ids = new HashSet<long>(SelectedSheetSet.SheetIds);
            // Adds to the selection; sheets outside the set keep theirs.
            SetSelection(AllSheets.Where(r => ids.Contains(r.Id)), true);
        }

        void SetSelection(IEnumerable<SheetRowViewModel> rows, bool selected)
        {
            _suppressCount = true;
            foreach (var row in rows.ToList()) row.IsSelected = selected;
            _suppressCount = false;
            SelectionUpdated();
        }

        bool _suppressCount;
        void SelectionUpdated()
        {
            // While a bulk change is running, each row's event is ignored; the caller runs this
            // once it finishes.
            if (_suppressCount) return;
            Raise(nameof(SelectedCount));
            Raise(nameof(SelectionSummary));
            Changed();
        }
    }
}
