namespace LanviMex.Core.Wizard;

/// <summary>One row in the recipient picker. <see cref="ContactId"/> is null for a
/// recipient who is not yet a contact.</summary>
public sealed class RecipientRowViewModel : ObservableObject
{
    private readonly System.Action<RecipientRowViewModel> _toggled;
    private bool _isSelected;

    internal RecipientRowViewModel(string? contactId, string name, string? email, string? company,
        System.Action<RecipientRowViewModel> toggled)
    {
        ContactId = contactId;
        Name = name;
        Email = email;
        Company = company;
        _toggled = toggled;
    }

    public string? ContactId { get; }
    public string Name { get; }
    public string? Email { get; }
    public string? Company { get; }
    public bool IsNew => ContactId == null;

    /// <summary>Setting this tells the owner of the change; <see cref="Select"/> does not.</summary>
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Only a real change calls the owner back.
            if (Set(ref _isSelected, value)) _toggled(this);
        }
    }

    /// <summary>
    /// Lets the owner change the state without being called back through _toggled, which could
    /// otherwise loop back into the owner's own handler.
    /// </summary>
    internal void Select(bool selected)
    {
        if (_isSelected == selected) return;
        _isSelected = selected;
        Raise(nameof(IsSelected));
    }
}
