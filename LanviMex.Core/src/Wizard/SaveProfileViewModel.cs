/*
 * Saves the card's current choices under a typed name through ProfilesViewModel, which adds a new
 * profile or replaces one whose name matches ignoring case. The save command is allowed only while
 * no save is running and the trimmed name is 1 to 80 characters long. Changes on the profiles list
 * are mirrored into IsAvailable here, and the outcome of each save is reported through Status or
 * Error.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using LanviMex.Core.Server;

namespace LanviMex.Core.Wizard;

/// <summary>
/// Saving the card's current choices as a named profile. The choices are passed
/// in rather than read from the card, so this type knows nothing about XAML.
/// </summary>
public sealed class SaveProfileViewModel : ObservableObject
{
    private readonly ProfilesViewModel _profiles;
    private readonly Func<ProfileChoicesDto> _choices;
    private readonly Func<string> _revisionNote;
    private string? _status;
    private string? _error;
    private bool _isSaving;
    private string _name = "";

    internal SaveProfileViewModel(ProfilesViewModel profiles, Func<ProfileChoicesDto> choices, Func<string> revisionNote)
    {
        _profiles = profiles;
        _choices = choices;
        _revisionNote = revisionNote;
        // The task SaveAsync returns is discarded, and its failures land in Error instead of being
        // thrown.
        SaveCommand = new RelayCommand(() => SaveAsync(), () => CanSave);

        // Picking a profile fills an empty name with the profile's name.
        profiles.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ProfilesViewModel.IsAvailable)) Raise(nameof(IsAvailable));
            if (e.PropertyName == nameof(ProfilesViewModel.Selected) && profiles.Selected != null && _name.Length == 0)
            {
                Name = profiles.Selected.Name;
            }
        };
    }

    public bool IsAvailable => _profiles.IsAvailable;

    public RelayCommand SaveCommand { get; }

    public string Name
    {
        get => _name;
        set
        {
            // A null name is stored as empty, and any real edit clears the last save's Status.
            if (!Set(ref _name, value ?? "")) return;
            Status = null;
            Raise(nameof(SaveLabel));
            SaveCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// This follows the name match in ProfilesViewModel.SaveAsync, so " Alpha " typed against an
    /// existing "alpha" shows Update.
    /// </summary>
    public string SaveLabel =>
        _profiles.All.Any(p => string.Equals(p.Name, Name.Trim(), StringComparison.OrdinalIgnoreCase))
            ? "Update profile" : "Save profile";

    public string RevisionNote => _revisionNote();

    public string? Status { get => _status; private set => Set(ref _status, value); }
    public string? Error { get => _error; private set => Set(ref _error, value); }

    private bool CanSave => !_isSaving && Name.Trim().Length > 0 && Name.Trim().Length <= 80;

    internal void Refresh()
    {
        Status = null;
        Error = null;
        Raise(nameof(RevisionNote));
        Raise(nameof(SaveLabel));
    }

    private async Task SaveAsync()
    {
        // The flag goes up before the await, so a second click is refused while the save runs.
        _isSaving = true;
        SaveCommand.RaiseCanExecuteChanged();
        Error = null;
        Status = null;
        try
        {
            Status = await _profiles.SaveAsync(Name, _choices());
            // The saved name is now in the list, so the label may switch from Save to Update.
            Raise(nameof(SaveLabel));
        }
        catch (Exception ex)
        {
            Error = "LanviMex could not save the profile: " + ex.Message;
        }
        finally
        {
            _isSaving = false;
            SaveCommand.RaiseCanExecuteChanged();
        }
    }
}
