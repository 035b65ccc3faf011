/*
 * Holds the recipient step's state: the address-book rows, the distribution lists, the message and
 * the DWG flag. It turns the chosen rows into a TransmittalRequest or a saved profile. Load
 * cancels any earlier load, bumps a generation counter and fills All and Lists from the
 * destination, and results or errors from a load that has since been superseded are dropped by
 * comparing generations. Selection changes made through SelectOnly, AddNew or a row toggle end in
 * Refresh, which raises the derived properties and calls the owner's callback. Until the person
 * touches the selection, ReasonChanged steers it to the reason's default list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Threading;
using LanviMex.Core.Issues;
using LanviMex.Core.Server;

namespace LanviMex.Core.Wizard
{
    /// <summary>
    /// Who the transmittal goes to.
    /// </summary>
    public sealed class RecipientsViewModel : ObservableObject
    {
        /// <summary>
        /// MaxName bounds both the trimmed name and the trimmed company in NewRecipientError, and
        /// MaxEmail bounds the trimmed email.
        /// </summary>
        private const int MaxName = 120, MaxEmail = 320;

        private static readonly Regex EmailPattern = new Regex(@"^[^\s@]+@[^\s@]+\.[^\s@]+$");

        /// <summary>
        /// Owner callback, invoked by Refresh and by the Message setter.
        /// </summary>
        private readonly Action _changed;
        private bool _available;
        private bool _isLoading;
        private string? _loadError;
        private DistributionListDto? _selectedList;
        private string? _reason;
        /// <summary>
        /// Set by list picks, clears, toggles, adds and applied profiles, and reset at the start of
        /// each load; while true, ReasonChanged leaves the selection alone.
        /// </summary>
        private bool _touched;
        /// <summary>
        /// Raised around code-driven SelectedList assignments so that the setter neither re-applies
        /// the list nor marks the step touched.
        /// </summary>
        private bool _applying;
        private bool _dwgAvailable;
        private CancellationTokenSource? _load;
        /// <summary>
        /// CancelLoad increments this, and each LoadAsync compares it with the value it captured to
        /// learn whether it has been superseded.
        /// </summary>
        private int _generation;

        /// <summary>
        /// Used as the timeout of each load's CancellationTokenSource.
        /// </summary>
        internal static TimeSpan LoadTimeout { get; set; } = TimeSpan.FromSeconds(20);

        public const int MaxRecipients = 100;
        public const int MaxMessage = 5000;

        public ObservableCollection<RecipientRowViewModel> All { get; } = new ObservableCollection<RecipientRowViewModel>();
        public ObservableCollection<DistributionListDto> Lists { get; } = new ObservableCollection<DistributionListDto>();

        /// <summary>Completes when the current load has finished.</summary>
        public Task Loaded { get; private set; } = Task.CompletedTask;

        internal RecipientsViewModel(Action changed)
        {
            _changed = changed;
            AddCommand = new RelayCommand(AddNew, () => NewRecipientError == null);
            ClearCommand = new RelayCommand(() => { SelectOnly(Enumerable.Empty<RecipientRowViewModel>()); MarkTouched(); },
                                            () => SelectedCount > 0);
        }

        public RelayCommand AddCommand { get; }
        public RelayCommand ClearCommand { get; }

        public bool IsAvailable { get => _available; private set { if (!Set(ref _available, value)) return; Raise(nameof(IsUnavailable)); } }
        public bool IsUnavailable => !IsAvailable;

        public bool IsLoading { get => _isLoading; private set => Set(ref _isLoading, value); }
        public string? LoadError { get => _loadError; private set => Set(ref _loadError, value); }
        public bool HasLists => Lists.Count > 0;

        public IEnumerable<RecipientRowViewModel> Visible
        {
            get
            {
                // The filter is trimmed, so " acme " matches "Acme Ltd"; name and company use
                // culture-aware matching, email ordinal, and the result is copied to a list.
                var q = _filter.Trim();
                var rows = All.OrderBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase);
                return q.Length == 0
                    ? rows.ToList()
                    : rows.Where(r => r.Name.IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0
                                   || r.Email.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                                   || r.Company.IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0).ToList();
            }
        }

        private string _filter = "";
        public string Filter { get => _filter; set { if (Set(ref _filter, value ?? "")) Raise(nameof(Visible)); } }

        public DistributionListDto? SelectedList
        {
            get => _selectedList;
            set
            {
                // Set returns false when the value is unchanged, so picking the same list again
                // does not re-apply it; picking null keeps the current selection.
                if (!Set(ref _selectedList, value) || _applying || value == null) return;
                ApplyList(value);
                MarkTouched();
            }
        }

        public int SelectedCount => All.Count(r => r.IsSelected);

        public string Summary => SelectedCount == 0
            ? "Nobody yet. The drawings are filed in the register and can be sent from there later."
            : "Sends to " + SelectedCount + (SelectedCount == 1 ? " person" : " people") + " when the issue completes.";

        private string _message = "";
        public string Message
        {
            get => _message;
            // Only Error depends on the message, so this raises just that and calls the owner
            // callback directly instead of running a full Refresh.
            set { if (!Set(ref _message, value ?? "")) return; Raise(nameof(Error)); _changed(); }
        }

        private string _newName = "", _newEmail = "", _newCompany = "";
        public string NewName { get => _newName; set => SetNew(ref _newName, value); }
        public string NewEmail { get => _newEmail; set => SetNew(ref _newEmail, value); }
        public string NewCompany { get => _newCompany; set => SetNew(ref _newCompany, value); }

        public string? NewRecipientError
        {
            get
            {
                // Both fields empty gives "" rather than null, which still leaves AddCommand
                // disabled because it requires null.
                if (NewName.Trim().Length == 0 && NewEmail.Trim().Length == 0) return "";
                if (NewName.Trim().Length == 0) return "Enter their name.";
                if (NewName.Trim().Length > MaxName) return "Shorten the name to " + MaxName + " characters or fewer.";
                if (NewEmail.Trim().Length > MaxEmail || !EmailPattern.IsMatch(NewEmail.Trim())) return "Enter a valid email address.";
                if (NewCompany.Trim().Length > MaxName) return "Shorten the company to " + MaxName + " characters or fewer.";
                return null;
            }
        }

        /// <summary>null once the whole step is valid.</summary>
        public string? Error
        {
            get
            {
                // Only the selection size and the message are checked here; the add-recipient
                // fields are validated separately.
                if (SelectedCount > MaxRecipients) return "A transmittal can go to at most " + MaxRecipients + " people.";
                return Message.Length > MaxMessage ? "The message is too long; keep it under " + MaxMessage + " characters." : null;
            }
        }

        private bool _includeDwg = true;
        public bool IncludeDwg { get => _includeDwg; set => Set(ref _includeDwg, value); }

        public bool DwgAvailable { get => _dwgAvailable; internal set => Set(ref _dwgAvailable, value); }

        public TransmittalRequest? BuildRequest()
        {
            // Null means no transmittal is sent, either because the address book is unavailable or
            // because nobody is selected.
            if (!IsAvailable || SelectedCount == 0) return null;
            return new TransmittalRequest
            {
                Message = Message.Trim(),
                IncludeDwg = DwgAvailable && IncludeDwg,
                Recipients = All.Where(r => r.IsSelected)
                                .Select(r => new IssueRecipient { ContactId = r.ContactId, Name = r.Name,
                                                                  Email = r.Email, Company = r.Company }).ToList(),
            };
        }

        /// <summary>Last use's people, list and message, presented as current choices.</summary>
        internal void ApplyProfile(ProfileChoicesDto profile)
        {
            if (!IsAvailable) return;
            var wanted = new HashSet<string>(profile.ContactIds ?? new List<string>());
            var list = profile.DistributionListId == null ? null
                       : Lists.FirstOrDefault(l => l.Id == profile.DistributionListId);
            if (list != null) wanted.UnionWith(list.ContactIds);
            foreach (var other in profile.OtherRecipients ?? new List<ProfileRecipientDto>())
            {
                // Blank addresses are skipped. An existing address-book row is wanted by its id,
                // an existing ad-hoc row is matched later through the email set, and an unknown
                // address gets a new row.
                if (other.Email.Trim().Length == 0) continue;
                // Prefer the address-book record for that address, so the saved company follows.
                var existing = All.FirstOrDefault(r => string.Equals(r.Email, other.Email.Trim(), StringComparison.OrdinalIgnoreCase));
                if (existing?.ContactId != null) wanted.Add(existing.ContactId);
                else if (existing == null) All.Add(new RecipientRowViewModel(null, other.Name.Trim(), other.Email.Trim(), other.Company.Trim(), Toggled));
            }
            // Ad-hoc rows are matched by email here, while address-book rows are matched only by
            // id through wanted.
            var others = new HashSet<string>((profile.OtherRecipients ?? new List<ProfileRecipientDto>()).Select(o => o.Email.Trim()),
                                             StringComparer.OrdinalIgnoreCase);
            // Sets the list without ApplyList, because the selection is replaced wholesale on the
            // next line.
            _applying = true;
            SelectedList = list;
            _applying = false;
            SelectOnly(All.Where(r => r.ContactId != null ? wanted.Contains(r.ContactId) : others.Contains(r.Email)));
            Message = profile.Message ?? "";
            IncludeDwg = profile.IncludeDwg;
            MarkTouched();
        }

        /// <summary>What to remember for next time.</summary>
        internal void FillProfile(ProfileChoicesDto profile)
        {
            var chosen = All.Where(r => r.IsSelected).ToList();
            var ids = new HashSet<string>(chosen.Where(r => r.ContactId != null).Select(r => r.ContactId!));
            // The list is remembered only when the chosen contacts are exactly its members.
            var wasList = SelectedList;
            // Only members present in All count. With list {a,b,c} and c absent from the address
            // book, choosing {a,b} remembers the list, while choosing {a} stores the ids instead.
            var asList = wasList != null && ids.SetEquals(wasList.ContactIds.Where(id => All.Any(r => r.ContactId == id)));
            profile.DistributionListId = asList ? wasList!.Id : null;
            // Ids are left empty when the list is remembered, because ApplyProfile unions the
            // list's members back in.
            profile.ContactIds = asList ? new List<string>() : ids.ToList();
            profile.OtherRecipients = chosen.Where(r => r.ContactId == null)
                .Select(r => new ProfileRecipientDto { Name = r.Name, Email = r.Email, Company = r.Company }).ToList();
            profile.Message = Message.Trim();
            profile.IncludeDwg = IncludeDwg;
        }

        internal void MakeUnavailable()
        {
            // Cancelling bumps the generation, so an in-flight load discards its results instead
            // of refilling the cleared collections.
            CancelLoad();
            IsAvailable = false;
            IsLoading = false;
            LoadError = null;
            All.Clear(); Lists.Clear();
            Raise(nameof(HasLists));
            Refresh();
        }

        internal Task<TransmittalSetup?> Load(ITransmittalDestination destination)
        {
            CancelLoad();
            // When the timeout fires, the pending call throws OperationCanceledException, which
            // LoadAsync reports as the server taking too long.
            _load = new CancellationTokenSource(LoadTimeout);
            // Reads _generation after CancelLoad has incremented it; LoadAsync runs synchronously
            // up to its first await, so the reset is done before Load returns.
            var task = LoadAsync(destination, _generation, _load.Token);
            Loaded = task;
            return task;
        }

        private void CancelLoad()
        {
            // Incremented before cancelling so that the cancelled load's catch and finally see the
            // mismatch and stay silent.
            _generation++;
            _load?.Cancel();
            _load?.Dispose();
            _load = null;
        }

        private async Task<TransmittalSetup?> LoadAsync(ITransmittalDestination destination, int generation, CancellationToken ct)
        {
            IsAvailable = true;
            LoadError = null;
            IsLoading = true;
            All.Clear(); Lists.Clear();
            Raise(nameof(HasLists));
            // A fresh address book restarts the untouched state, so the reason's default list
            // applies again.
            _touched = false;
            Refresh();
            try
            {
                var data = await destination.LoadSetupAsync(ct);
                // Checked after the await because another Load or MakeUnavailable may have run
                // meanwhile.
                if (generation != _generation) return null;
                foreach (var c in data.Contacts)
                    All.Add(new RecipientRowViewModel(c.Id, c.Name, c.Email, c.Company, Toggled));
                foreach (var l in data.Lists.OrderBy(l => l.Name, StringComparer.CurrentCultureIgnoreCase))
                    Lists.Add(l);
                return data;
            }
            catch (Exception ex)
            {
                if (generation != _generation) return null;
                // Issuing still works without a recipient.
                var reason = ex is OperationCanceledException ? "the server took too long to answer" : ex.Message;
                LoadError = "LanviMex could not load the address book (" + reason + "). You can still issue and send from the register later.";
                return null;
            }
            finally
            {
                // A superseded load leaves IsLoading and the default list to the newer load.
                if (generation == _generation) Finish();
            }
        }

        private void Finish()
        {
            IsLoading = false;
            Raise(nameof(HasLists));
            // Re-run now because Lists was empty when the reason may first have arrived.
            ReasonChanged(_reason);     // apply the default list for the current reason, if any
            Refresh();
        }

        /// <summary>
        /// Until the person has made their own recipient choice, a reason with a default list
        /// steers them to it. A choice they have made always wins.
        /// </summary>
        internal void ReasonChanged(string? reason)
        {
            _reason = reason;
            // The reason is still stored, so Finish can apply it after a later load.
            if (_touched || !IsAvailable) return;
            var list = reason == null ? null
                       : Lists.FirstOrDefault(l => string.Equals(l.DefaultForReason, reason, StringComparison.OrdinalIgnoreCase));
            _applying = true;
            SelectedList = list;
            _applying = false;
            // Without a default list, only rows whose IsNew is true stay selected.
            if (list != null) ApplyList(list);
            else SelectOnly(All.Where(r => r.IsNew));
        }

        private void ApplyList(DistributionListDto list)
        {
            var members = new HashSet<string>(list.ContactIds);
            // Typed-in rows that were already selected stay selected; every other row is selected
            // exactly when it is a member of the list.
            SelectOnly(All.Where(r => (r.IsNew && r.IsSelected) || (r.ContactId != null && members.Contains(r.ContactId))));
        }

        private void SelectOnly(IEnumerable<RecipientRowViewModel> rows)
        {
            // Matches rows by reference, and every row in All is explicitly set to selected or
            // unselected.
            var keep = new HashSet<RecipientRowViewModel>(rows);
            foreach (var r in All) r.Select(keep.Contains(r));
            Refresh();
        }

        private void AddNew()
        {
            var email = NewEmail.Trim();
            // An address already present is selected instead of duplicated, so the name and
            // company just typed are discarded.
            var existing = All.FirstOrDefault(r => string.Equals(r.Email, email, StringComparison.OrdinalIgnoreCase));
            if (existing != null) existing.Select(true);
            else
            {
                var row = new RecipientRowViewModel(null, NewName.Trim(), email, NewCompany.Trim(), Toggled);
                row.Select(true);
                All.Add(row);
            }
            // Fields are written directly to skip SetNew's per-field raises, and the notifications
            // are raised once afterwards.
            _newName = _newEmail = _newCompany = "";
            Raise(nameof(NewName)); Raise(nameof(NewEmail)); Raise(nameof(NewCompany)); Raise(nameof(NewRecipientError));
            AddCommand.RaiseCanExecuteChanged();
            MarkTouched();
            Refresh();
        }

        /// <summary>
        /// Passes rows: false because a toggle changes only selection, not which rows Visible
        /// holds.
        /// </summary>
        private void Toggled(RecipientRowViewModel row) { MarkTouched(); Refresh(rows: false); }
        private void MarkTouched() => _touched = true;

        private void SetNew(ref string field, string value)
        {
            // Null becomes "", so the Trim calls in NewRecipientError never see null.
            if (!Set(ref field, value ?? "")) return;
            Raise(nameof(NewRecipientError));
            AddCommand.RaiseCanExecuteChanged();
        }

        private void Refresh(bool rows = true)
        {
            if (rows) Raise(nameof(Visible));
            Raise(nameof(SelectedCount)); Raise(nameof(Summary)); Raise(nameof(Error));
            ClearCommand.RaiseCanExecuteChanged();
            _changed();
        }
    }
}
