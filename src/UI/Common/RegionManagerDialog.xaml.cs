/*
 * Edits the saved region list kept in the shared app settings. On load, each saved region is
 * wrapped in a row view model whose editable name is kept apart from the region's real name, and
 * those rows feed the list control. Renames, moves and deletes change the rows and then call
 * Persist, which writes the row order back as a new list and clears the current-region name if no
 * region still matches it. A typed name only reaches the region after CommitRename checks it for
 * blanks and case-insensitive clashes. Delete-all needs a second click within three seconds.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Fenvoria.Logging;
using Fenvoria.Models;
using Fenvoria.Settings;
using Fenvoria.UI.Toast;

namespace Fenvoria.UI.Common;

/// <summary>
/// Region management modal. Each row exposes a name TextBox,
/// a dimensions subtitle, three compact icon buttons (↑ ↓ 🗑),
/// and the dialog has a two-state Delete-all.
/// </summary>
public partial class RegionManagerDialog : Window
{
    /// <summary>Per-row view model — exposed via the ItemsControl's DataContext.</summary>
    public sealed class RegionVm : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// The region this row edits. The settings list built by Persist holds these same objects,
        /// so a rename written here is what gets saved.
        /// </summary>
        public required SavedRegion Region { get; init; }
        private string _nameEdit = "";
        /// <summary>
        /// Text bound to the name box. It can differ from Region.Name until CommitRename accepts it
        /// or a revert copies the saved name back.
        /// </summary>
        public string NameEdit
        {
            get => _nameEdit;
            set
            {
                // PropertyChanged is raised only when the text actually changes, so assigning the
                // same value again causes no binding refresh.
                if (_nameEdit != value) { _nameEdit = value; Raise(); }
            }
        }
        public string Dimensions => Region.DisplayDimensions;
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so a call from the NameEdit
        /// setter reports NameEdit.
        /// </summary>
        private void Raise([System.Runtime.CompilerServices.CallerMemberName] string? n = null)
            => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
    }

    /// <summary>
    /// The rows in display order. Persist writes back exactly this order, so moving a row reorders
    /// the saved list.
    /// </summary>
    private readonly ObservableCollection<RegionVm> _items = new();
    /// <summary>
    /// True between the first and second Delete-all click. It is cleared by the revert timer or by
    /// a confirmed delete.
    /// </summary>
    private bool _deleteAllArmed;
    private System.Windows.Threading.DispatcherTimer? _deleteAllRevertTimer;

    public RegionManagerDialog()
    {
        InitializeComponent();
        RegionList.ItemsSource = _items;
        // Rows are built on Loaded, so the settings are read when the window appears.
        Loaded += (_, _) => Reload();
    }

    private void Reload()
    {
        _items.Clear();
        // A null list in settings is treated as empty.
        var saved = AppSettings.Shared.SavedRegions ?? new List<SavedRegion>();
        foreach (var r in saved)
        {
            // NameEdit starts as the saved name, so committing an untouched row returns early as a
            // no-op.
            _items.Add(new RegionVm { Region = r, NameEdit = r.Name });
        }
        EmptyHint.Visibility = _items.Count == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    }

    private void Persist()
    {
        var s = AppSettings.Shared;
        // A new list is built from the rows, so settings receive the current order even when only
        // a move happened.
        var list = new List<SavedRegion>(_items.Select(vm => vm.Region));
        s.SavedRegions = list;
        // Defensive: if CurrentRegionName now points at a vanished region, clear it.
        if (!string.IsNullOrEmpty(s.CurrentRegionName) && list.All(r => !string.Equals(r.Name, s.CurrentRegionName, StringComparison.Ordinal)))
        {
            // This is also reached when the only match differs in case, because the check above is
            // ordinal.
            s.CurrentRegionName = null;
        }
    }

    // Name commit paths: blur (FocusNext on tab or click elsewhere),
    // KeyDown(Enter), and dialog close (Done). Each commits the
    // current NameEdit string back to Region.Name. Conflicts: if
    // the proposed name matches another row's name (case-insensitive),
    // toast an error and revert NameEdit to the saved name.

    private void NameBox_LostFocus(object sender, RoutedEventArgs e)
    {
        // The box's Tag carries its row view model. Events from anything else are ignored.
        if (sender is TextBox tb && tb.Tag is RegionVm vm)
            CommitRename(vm);
    }

    private void NameBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter && sender is TextBox tb && tb.Tag is RegionVm vm)
        {
            CommitRename(vm);
            // Drop focus after commit so the user sees the row settle.
            System.Windows.Input.FocusManager.SetFocusedElement(this, this);
        }
        else if (e.Key == System.Windows.Input.Key.Escape && sender is TextBox tb2 && tb2.Tag is RegionVm vm2)
        {
            // Esc reverts to saved name without committing.
            vm2.NameEdit = vm2.Region.Name;
        }
    }

    /// <summary>
    /// Trims NameEdit and then does one of three things: reverts it (blank or clashing), returns
    /// (unchanged), or writes it to the region, updates the current-region name and persists.
    /// Example: with rows Desk and Game, typing " desk " into Game trims to "desk", which matches
    /// Desk ignoring case. A toast then shows and Game's box goes back to "Game".
    /// </summary>
    private void CommitRename(RegionVm vm)
    {
        var next = (vm.NameEdit ?? "").Trim();
        if (string.IsNullOrEmpty(next))
        {
            // Empty would break the row; revert.
            vm.NameEdit = vm.Region.Name;
            return;
        }
        // The comparison is ordinal, so a case-only change such as "desk" to "Desk" is not a
        // no-op. It goes on to the clash check, which skips this row itself.
        if (string.Equals(next, vm.Region.Name, StringComparison.Ordinal))
            return;  // no-op
        foreach (var other in _items)
        {
            if (ReferenceEquals(other, vm)) continue;
            if (string.Equals(other.Region.Name, next, StringComparison.OrdinalIgnoreCase))
            {
                var loc = I18n.LocalizationManager.Instance;
                var title = loc.LookupString("RegionManager_Rename_DupTitle");
                ToastService.ShowError(loc.LookupString("RegionManager_Rename_DupBody"), title);
                vm.NameEdit = vm.Region.Name;
                return;
            }
        }
        var oldName = vm.Region.Name;
        vm.Region.Name = next;
        var settings = AppSettings.Shared;
        // Keeps the current-region name on this region. Without this step, Persist would find the
        // old name missing and clear it.
        if (string.Equals(settings.CurrentRegionName, oldName, StringComparison.Ordinal))
        {
            settings.CurrentRegionName = next;
        }
        Persist();
        Log.Info($"Region renamed: '{oldName}' → '{next}'");
    }

    // ── Reorder ─────────────────────────────────────────────

    private void MoveUp_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement el && el.Tag is RegionVm vm)
        {
            var idx = _items.IndexOf(vm);
            // IndexOf returns -1 for a row that is no longer listed, and the first row has nowhere
            // to go. Both cases fail this test.
            if (idx > 0)
            {
                _items.Move(idx, idx - 1);
                Persist();
            }
        }
    }

    private void MoveDown_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement el && el.Tag is RegionVm vm)
        {
            var idx = _items.IndexOf(vm);
            // The last row has no position below it. The idx >= 0 check covers a row that has
            // already been removed.
            if (idx >= 0 && idx < _items.Count - 1)
            {
                _items.Move(idx, idx + 1);
                Persist();
            }
        }
    }

    // ── Delete (per-row + delete all) ──────────────────────

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        // Only buttons whose Tag is a row view model can delete.
        if (!(sender is FrameworkElement el) || el.Tag is not RegionVm vm) return;
        var loc = I18n.LocalizationManager.Instance;
        // Removal, saving and the empty hint all wait for the primary-button callback of the
        // confirmation dialog.
        InfoDialog.Show(
            this,
            loc.LookupString("Home_Regions_Delete_Title"),
            string.Format(loc.LookupString("Home_Regions_Delete_Heading_Format"), vm.Region.Name),
            loc.LookupString("Home_Regions_Delete_Body"),
            primaryButtonText: loc.LookupString("Home_Regions_Delete_Confirm"),
            secondaryButtonText: loc.LookupString("Home_Regions_Delete_Cancel"),
            onPrimary: () =>
            {
                _items.Remove(vm);
                Persist();
                EmptyHint.Visibility =
                    _items.Count == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            });
    }

    private void DeleteAll_Click(object sender, RoutedEventArgs e)
    {
        var loc = I18n.LocalizationManager.Instance;
        // First click: arm the button, change its label and start the revert countdown.
        if (!_deleteAllArmed)
        {
            _deleteAllArmed = true;
            DeleteAllButton.Content = loc.LookupString("RegionManager_DeleteAll_Confirm");
            // Any earlier timer is stopped before it is replaced, so only one revert can be
            // pending.
            _deleteAllRevertTimer?.Stop();
            _deleteAllRevertTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(3),
            };
            // If no second click comes within three seconds, the button disarms and its label
            // reverts.
            _deleteAllRevertTimer.Tick += (_, _) => DisarmDeleteAll();
            _deleteAllRevertTimer.Start();
            return;
        }
        // Second click while armed: stop the timer, then clear every row and save the empty list.
        DisarmDeleteAll();
        _items.Clear();
        Persist();
        EmptyHint.Visibility = System.Windows.Visibility.Visible;
        Log.Info("RegionManager: all saved regions cleared by user");
    }

    private void DisarmDeleteAll()
    {
        _deleteAllArmed = false;
        try { _deleteAllRevertTimer?.Stop(); } catch { /* ignore */ }
        _deleteAllRevertTimer = null;
        try
        {
            // Restores the unarmed label. A lookup failure leaves the label as it was.
            DeleteAllButton.Content = I18n.LocalizationManager.Instance.LookupString("RegionManager_DeleteAll");
        }
        catch { /* ignore — pre-localization edge */ }
    }

    private void Done_Click(object sender, RoutedEventArgs e)
    {
        // Final commit of any pending name edits (e.g. user clicked
        // Done without Tabbing out of the last row's TextBox first).
        foreach (var vm in _items) CommitRename(vm);
        DialogResult = true;
        Close();
    }

    private void TitlebarClose_Click(object sender, RoutedEventArgs e)
    {
        // Closing from the title bar skips the final rename commit, so unfinished name edits are
        // dropped. Changes committed earlier were already persisted.
        DialogResult = false;
        Close();
    }
}
