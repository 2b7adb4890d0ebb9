using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Fenvoria.Models;

/// <summary>
/// One line in the output panel: the captured original and, once the call returns, its
/// translation or an error placeholder. Starts pending. Raises PropertyChanged because entries
/// change after they are in the panel's collection.
/// </summary>
public sealed class OutputEntry : INotifyPropertyChanged
{
    private string _translation = "";
    private bool _isPending = true;
    private bool _isErrorPlaceholder;
    private string _errorTitle = "";
    private string _errorBody = "";

    public OutputEntry(string original)
    {
        Original = original;
    }

    public Guid Id { get; } = Guid.NewGuid();
    public string Original { get; }

    public string Translation { get => _translation; set => Set(ref _translation, value); }
    public bool IsPending { get => _isPending; set => Set(ref _isPending, value); }
    public bool IsErrorPlaceholder { get => _isErrorPlaceholder; set => Set(ref _isErrorPlaceholder, value); }
    public string ErrorTitle { get => _errorTitle; set => Set(ref _errorTitle, value); }
    public string ErrorBody { get => _errorBody; set => Set(ref _errorBody, value); }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (Equals(field, value)) return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
