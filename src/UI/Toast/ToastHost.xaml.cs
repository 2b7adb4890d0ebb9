/*
 * Shows a stack of at most three toasts, each closed by its own timer, a close button or an action
 * button. The control registers with ToastService when loaded and unregisters when unloaded. Push
 * trims the oldest toasts, adds the new one and starts a timer keyed by its Id. Dismiss marks the
 * toast, drops its timer, then removes it at once or after a fade-and-slide.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Fenvoria.Logging;

namespace Fenvoria.UI.Toast;

public partial class ToastHost : UserControl
{
    /// <summary>Maximum number of toasts stacked at once. Older ones are force-dismissed to make room.</summary>
    private const int MaxVisible = 3;

    private readonly ObservableCollection<ToastItem> _items = new();
    /// <summary>
    /// An entry lives from Push until Dismiss stops and removes it.
    /// </summary>
    private readonly Dictionary<Guid, DispatcherTimer> _timers = new();

    public ToastHost()
    {
        InitializeComponent();
        Items.ItemsSource = _items;

        Loaded += (_, _) => ToastService.RegisterHost(this);
        Unloaded += (_, _) => ToastService.UnregisterHost(this);
    }

    /// <summary>Called from <see cref="ToastService"/> on the UI dispatcher.</summary>
    internal void Push(ToastItem item)
    {
        if (item is null) return;

        // Drop any beyond the cap (FIFO — oldest goes first)
        while (_items.Count >= MaxVisible)
        {
            var oldest = _items[0];
            // An oldest toast already mid-animation is removed directly, because Dismiss would
            // return early for it and the count would never drop, looping forever.
            if (oldest.IsDismissing)
                _items.Remove(oldest);
            else
                Dismiss(oldest, animate: false);
        }

        _items.Add(item);

        // Intervals below 800 ms are raised to 800, so an AutoDismissMs of 0 or less still shows
        // the toast briefly, while 3000 stays 3000.
        var timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(Math.Max(800, item.AutoDismissMs))
        };
        timer.Tick += (_, _) =>
        {
            // Stopped first so each timer fires only once.
            timer.Stop();
            Dismiss(item, animate: true);
        };
        _timers[item.Id] = timer;
        timer.Start();
    }

    private void Dismiss(ToastItem item, bool animate)
    {
        // A timer tick, close click or cap trim that reaches an already dismissing toast is
        // ignored.
        if (item is null || item.IsDismissing) return;
        item.IsDismissing = true;

        if (_timers.TryGetValue(item.Id, out var t))
        {
            t.Stop();
            _timers.Remove(item.Id);
        }

        if (!animate)
        {
            _items.Remove(item);
            return;
        }

        // Slide right + fade, then remove from collection
        var container = Items.ItemContainerGenerator.ContainerFromItem(item) as ContentPresenter;
        // This check and the two after it remove the toast without animation when its container,
        // Border or leading TranslateTransform is not found.
        if (container is null)
        {
            _items.Remove(item);
            return;
        }

        var border = FindFirstBorder(container);
        if (border is null)
        {
            _items.Remove(item);
            return;
        }

        var group = border.RenderTransform as TransformGroup;
        TranslateTransform? translate = null;
        if (group?.Children.Count > 0)
            translate = group.Children[0] as TranslateTransform;
        if (translate is null)
        {
            _items.Remove(item);
            return;
        }

        var fade = new DoubleAnimation
        {
            From = 1, To = 0,
            Duration = TimeSpan.FromMilliseconds(180),
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
        };
        var slide = new DoubleAnimation
        {
            From = translate.X,
            To = translate.X + 24,
            Duration = TimeSpan.FromMilliseconds(180),
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
        };

        // Only the fade's completion removes the item; both animations last 180 ms, so the slide
        // ends at the same moment.
        fade.Completed += (_, _) => _items.Remove(item);

        border.BeginAnimation(OpacityProperty, fade);
        translate.BeginAnimation(TranslateTransform.XProperty, slide);
    }

    /// <summary>
    /// Pre-order depth-first search: each child is tested, then searched fully, before its next
    /// sibling.
    /// </summary>
    private static Border? FindFirstBorder(DependencyObject root)
    {
        if (root is null) return null;
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is Border b)
                return b;
            var nested = FindFirstBorder(child);
            if (nested is not null)
                return nested;
        }
        return null;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is ToastItem item)
            Dismiss(item, animate: true);
    }

    private void ActionButton_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not ToastItem item) return;
        // A throwing action is logged and the toast is still dismissed.
        try { item.OnAction?.Invoke(); }
        catch (Exception ex) { Log.Warn($"Toast action failed: {ex.Message}"); }
        Dismiss(item, animate: true);
    }
}
