/*
 * Runs a step-by-step tour over a window. StartFor reuses the window's root Grid or wraps the
 * content in a new one, adds a TourSpotlight spanning it on top, and wires its next, previous and
 * skip events to the step handlers. The running tour lives in static fields, so only one tour can
 * run at a time. Finishing or skipping writes a flag file at once and fades the overlay out; after
 * the fade the overlay is removed, state is cleared and the optional callback runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Fenvoria.UI.Components.Tour;

/// <summary>
/// First-run product tour. The caller passes the hosting <see cref="Window"/> to
/// <see cref="StartFor"/>, which drops a spotlight overlay on top of its content.
/// </summary>
public static class TourController
{
    public const string FirstRunDoneFlagFile = "first-run-done";

    /// <summary>
    /// A non-null _activeSpotlight marks a running tour. DetachOverlay clears all five fields
    /// together.
    /// </summary>
    private static TourSpotlight? _activeSpotlight;
    private static List<TourStep>? _activeSteps;
    private static int _activeIndex;
    private static Window? _hostWindow;
    private static System.Action? _onCompletedOrSkipped;

    /// <summary>True when the first-run tour has already completed.</summary>
    public static bool HasCompletedTour => File.Exists(FirstRunDoneFlagPath);

    private static string FirstRunDoneFlagPath =>
        Path.Combine(Fenvoria.Settings.AppPaths.UserData, FirstRunDoneFlagFile);

    /// <summary>
    /// Begin the first-run tour inside the given host window by dropping a
    /// <see cref="TourSpotlight"/> on top of its current content. The optional
    /// callback runs after the tour is finished or skipped.
    /// </summary>
    public static void StartFor(Window window, IReadOnlyList<TourStep> steps, System.Action? onCompletedOrSkipped = null)
    {
        // A null window, null steps or an empty step list does nothing.
        if (window is null || steps is null || steps.Count == 0) return;
        if (_activeSpotlight is not null)
        {
            Fenvoria.Logging.Log.Warn("Tour already running — ignoring duplicate Start request.");
            return;
        }

        var host = EnsureRootGrid(window);
        if (host is null)
        {
            Fenvoria.Logging.Log.Warn("Tour: window root isn't a Grid and can't host overlay.");
            return;
        }

        var spotlight = new TourSpotlight();
        Grid.SetRow(spotlight, 0);
        Grid.SetColumn(spotlight, 0);
        // Spans of 999 are clamped to the Grid's size, so the spotlight covers every cell, and the
        // Z index keeps it above sibling content.
        Grid.SetRowSpan(spotlight, 999);
        Grid.SetColumnSpan(spotlight, 999);
        spotlight.NextRequested += AdvanceNext;
        spotlight.PreviousRequested += AdvancePrev;
        spotlight.SkipRequested += () => Finish(skipped: true);
        host.Children.Add(spotlight);
        Panel.SetZIndex(spotlight, 9999);

        _activeSpotlight = spotlight;
        // Steps are copied so later changes to the caller's list do not affect the tour. The local
        // copy is what the Loaded handler uses for the first step.
        var activeSteps = _activeSteps = new List<TourStep>(steps);
        _activeIndex = 0;
        _hostWindow = window;
        _onCompletedOrSkipped = onCompletedOrSkipped;

        // The first step is queued on the dispatcher from Loaded rather than shown inside the
        // handler itself.
        spotlight.Loaded += (_, _) => spotlight.Dispatcher.BeginInvoke(new System.Action(() =>
        {
            spotlight.ShowStep(activeSteps[0], 1, activeSteps.Count);
        }));
    }

    public static bool IsRunning => _activeSpotlight is not null;

    private static void AdvanceNext()
    {
        if (_activeSteps is null) return;
        // Next on the last step finishes the tour as completed. For example, with 3 steps at index
        // 2, Finish is called.
        if (_activeIndex + 1 >= _activeSteps.Count)
        {
            Finish(skipped: false);
            return;
        }

        _activeIndex++;
        var step = _activeSteps[_activeIndex];

        // The entered step's primary action runs before that step is shown. A failing action is
        // logged and the tour goes on. Going back never runs it.
        try { step.OnPrimaryAction?.Invoke(); }
        catch (Exception ex) { Fenvoria.Logging.Log.Warn($"Tour step action failed: {ex.Message}"); }

        _activeSpotlight!.ShowStep(step, _activeIndex + 1, _activeSteps.Count);
    }

    private static void AdvancePrev()
    {
        // Previous on the first step does nothing.
        if (_activeSteps is null || _activeIndex <= 0) return;

        _activeIndex--;
        var step = _activeSteps[_activeIndex];
        _activeSpotlight!.ShowStep(step, _activeIndex + 1, _activeSteps.Count);
    }

    private static void Finish(bool skipped)
    {
        if (_activeSpotlight is null || _hostWindow is null)
        {
            return;
        }

        var fadeOut = new DoubleAnimation
        {
            From = 1.0,
            To = 0.0,
            Duration = TimeSpan.FromMilliseconds(220),
            EasingFunction = new System.Windows.Media.Animation.QuadraticEase
            {
                EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn
            }
        };
        // The overlay is detached only after the 220ms fade, but the flag is written immediately.
        fadeOut.Completed += (_, _) => DetachOverlay();
        _activeSpotlight.BeginAnimation(UIElement.OpacityProperty, fadeOut);

        WriteFirstRunDoneFlag(skipped);
    }

    private static void DetachOverlay()
    {
        if (_activeSpotlight is null) return;

        if (_activeSpotlight.Parent is Panel parent)
        {
            parent.Children.Remove(_activeSpotlight);
        }

        // The callback is captured and run only after the state is cleared, so IsRunning is false
        // inside it and it may start another tour.
        var onDone = _onCompletedOrSkipped;
        _activeSpotlight = null;
        _activeSteps = null;
        _activeIndex = 0;
        _hostWindow = null;
        _onCompletedOrSkipped = null;

        try { onDone?.Invoke(); }
        catch (Exception ex) { Fenvoria.Logging.Log.Warn($"Tour completion callback failed: {ex.Message}"); }
    }

    private static void WriteFirstRunDoneFlag(bool skipped)
    {
        try
        {
            Fenvoria.Settings.AppPaths.EnsureDirs();
            // The content records whether the tour was skipped or completed plus a UTC ISO 8601
            // time. HasCompletedTour only checks that the file exists, so either outcome counts as
            // done.
            var content = $"{(skipped ? "skipped" : "completed")} at {DateTime.UtcNow:O}\n";
            File.WriteAllText(FirstRunDoneFlagPath, content);
        }
        catch (Exception ex)
        {
            // If writing fails, only a warning is logged, and HasCompletedTour stays false on
            // later checks.
            Fenvoria.Logging.Log.Warn($"Tour: could not write first-run flag: {ex.Message}");
        }
    }

    /// <summary>
    /// Grid content is used as is. Other FrameworkElement content is unset from the window before
    /// being added to a new Grid, because an element cannot have two logical parents. Content that
    /// is not a FrameworkElement yields null.
    /// </summary>
    private static Grid? EnsureRootGrid(Window window)
    {
        if (window.Content is Grid g) return g;
        if (window.Content is not FrameworkElement fe) return null;

        window.Content = null;
        var wrapper = new Grid();
        wrapper.Children.Add(fe);
        window.Content = wrapper;
        return wrapper;
    }
}
