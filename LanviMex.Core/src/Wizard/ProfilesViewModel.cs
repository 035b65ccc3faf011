using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LanviMex.Core.Server;

namespace LanviMex.Core.Wizard;

/// <summary>
/// The project's saved issue profiles, kept in the server-side profile store.
/// </summary>
public sealed class ProfilesViewModel : ObservableObject
{
    private IProfileStore? _store;

    /// <summary>Bumped whenever the project is reloaded or left, so work from an old
    /// project can neither fill the new project's list nor survive it.</summary>
    private int _generation;

    private bool _isBusy;
    private string? _error;
    private IssueProfileDto? _selected;
    private bool _suppress;

    public ObservableCollection<IssueProfileDto> All { get; } = new();

    /// <summary>The refresh that fills the list.</summary>
    public Task Loaded { get; private set; } = Task.CompletedTask;

    internal ProfilesViewModel()
    {
        // The returned task is discarded; DeleteAsync puts its failures in Error, or drops those
        // for a project since left, instead of throwing them.
        DeleteCommand = new RelayCommand(() => DeleteAsync(), () => Selected != null && !IsBusy);
    }

    public bool IsAvailable => _store != null;
    public bool HasProfiles => All.Count > 0;

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (Set(ref _isBusy, value)) DeleteCommand.RaiseCanExecuteChanged();
        }
    }

    public string? Error { get => _error; private set => Set(ref _error, value); }

    public RelayCommand DeleteCommand { get; }

    /// <summary>Choosing a profile hands it to the view through <see cref="Chosen"/>,
    /// unless the selection is set from code.</summary>
    public IssueProfileDto? Selected
    {
        get => _selected;
        set
        {
            if (!Set(ref _selected, value)) return;
            DeleteCommand.RaiseCanExecuteChanged();
            if (value != null && !_suppress) Chosen?.Invoke(this, value);
        }
    }

    public event EventHandler<IssueProfileDto>? Chosen;

    internal void Load(IProfileStore? store)
    {
        // Loading the same store again does nothing, but passing null again still clears the list.
        if (ReferenceEquals(store, _store) && store != null) return;
        _store = store;
        // Bump before clearing, so a load, delete or save still running for the previous store
        // sees the mismatch and leaves this list alone.
        _generation++;
        All.Clear();
        Error = null;
        // Work for the previous store no longer owns the busy state; a new load sets it again.
        IsBusy = false;
        _suppress = true;
        Selected = null;
        _suppress = false;
        Raise(nameof(IsAvailable));
        Raise(nameof(HasProfiles));
        // Awaiting Loaded waits for the current store's fill, not an earlier one.
        Loaded = store == null ? Task.CompletedTask : LoadAsync(store, _generation);
    }

    private async Task LoadAsync(IProfileStore store, int generation)
    {
        IsBusy = true;
        try
        {
            // After 20 seconds the call is cancelled, and the OperationCanceledException gets its
            // own message below.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            var profiles = await store.ProfilesAsync(timeout.Token);
            // A stale answer is dropped, because the newer load owns the list.
            if (generation != _generation) return;
            foreach (var profile in profiles) All.Add(profile);
        }
        catch (Exception ex)
        {
            if (generation != _generation) return;
            Error = "LanviMex could not load the project's issue profiles (" +
                (ex is OperationCanceledException ? "the server took too long to answer" : ex.Message) + ").";
        }
        finally
        {
            // Only the current load clears IsBusy, so an old load that finishes late cannot end a
            // newer load's busy state.
            if (generation == _generation)
            {
                IsBusy = false;
                Raise(nameof(HasProfiles));
            }
        }
    }

    private async Task DeleteAsync()
    {
        // Read both before the await, because either can change while the server answers.
        var profile = Selected;
        var store = _store;
        if (profile == null || store == null) return;
        var generation = _generation;
        IsBusy = true;
        Error = null;
        try
        {
            await store.DeleteProfileAsync(profile.Id, CancellationToken.None);
            if (generation != _generation) return;
            // Removes by reference, so this only works while the selected instance is still the
            // one in All.
            All.Remove(profile);
            _suppress = true;
            Selected = null;
            _suppress = false;
            Raise(nameof(HasProfiles));
        }
        catch (Exception ex)
        {
            // A failure for the project since left is not shown on the new one.
            if (generation != _generation) return;
            Error = "LanviMex could not delete the profile: " + ex.Message;
        }
        finally
        {
            // Only while the list is still this project's, so a newer load's busy state stands.
            if (generation == _generation) IsBusy = false;
        }
    }

    internal async Task<string> SaveAsync(string name, ProfileChoicesDto choices)
    {
        var store = _store ?? throw new InvalidOperationException("Profiles are kept on a LanviMex project.");
        // Names match case-insensitively after trimming, so " Daily " updates "daily" instead of
        // adding a second profile.
        var existing = All.FirstOrDefault(p => string.Equals(p.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));
        var generation = _generation;
        var saved = await store.SaveProfileAsync(existing?.Id, name.Trim(), choices, CancellationToken.None);
        // The server kept the profile, but the list now belongs to another project, so it is left
        // untouched.
        if (generation != _generation) return "Saved the profile \"" + saved.Name + "\" to the project you were on.";
        var at = existing == null ? -1 : All.IndexOf(existing);
        // Replacing in place keeps the profile's position in the list.
        if (at >= 0) All[at] = saved;
        else All.Add(saved);
        // Selects the saved profile without raising Chosen, so the view does not reapply the
        // choices it just saved.
        _suppress = true;
        Selected = saved;
        _suppress = false;
        Raise(nameof(HasProfiles));
        return existing == null
            ? "Saved as the profile \"" + saved.Name + "\"."
            : "Updated the profile \"" + saved.Name + "\".";
    }
}
