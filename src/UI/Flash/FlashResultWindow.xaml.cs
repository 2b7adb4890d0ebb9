using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using Fenvoria.Auth;
using Fenvoria.Capture;
using Fenvoria.Logging;
using Fenvoria.Settings;
using Fenvoria.Translation;
using SkiaSharp;
using RECT = Fenvoria.Capture.MonitorInfo.RECT;

namespace Fenvoria.UI.Flash;

/// <summary>
/// Flash translate's result: a card next to the captured rect that sends the image once (with the
/// server's Flash model) and shows the pairs, or the failure. It owns the image and disposes it
/// when the call ends; the pipeline's persistent state is not touched.
/// </summary>
public partial class FlashResultWindow : Window
{
    private sealed record PairRow(string Original, string Translation);

    private readonly FenvoriaServerClient _server = new(
        new FirebaseAuthClient(),
        () => AuthService.Shared.GetSession(),
        AuthService.Shared.PersistSession,
        AuthService.Shared.HandleServerSignOut);

    private readonly RECT _captureRect;
    private readonly SKBitmap _image;
    /// <summary>Cancelled when the window closes, so a late reply isn't shown.</summary>
    private readonly CancellationTokenSource _cts = new();

    public FlashResultWindow(RECT captureRect, SKBitmap image)
    {
        InitializeComponent();
        _captureRect = captureRect;
        _image = image;
        // As wide as the capture (at the system DPI), within readable bounds.
        Width = Math.Clamp(DpiHelper.PixelsToDip(captureRect).Width, 280, 520);
        SizeChanged += (_, _) => Place();
    }

    /// <summary>Never throws: the caller doesn't observe the task, so failures are shown here.</summary>
    public async Task SubmitAsync()
    {
        try
        {
            var result = await _server.TranslateImageAsync(
                _image, AppSettings.Shared.TargetLanguage, AppSettings.Shared.GameName,
                FenvoriaServerClient.ServerModelEnum(AppSettings.Shared.ModelName),
                flash: true, _cts.Token).ConfigureAwait(true);
            AuthService.Shared.UpdateBalance(result.Balance);
            ShowPairs(result.Pairs);
        }
        catch (OperationCanceledException) when (_cts.IsCancellationRequested)
        {
            // Closed before the reply.
        }
        catch (Exception ex)
        {
            Log.Warn("Flash translate failed: " + ex.Message);
            var mapped = UserFacingError.Map(ex);
            ErrorTitle.Text = mapped.Title;
            ErrorBody.Text = mapped.Message;
            PendingPanel.Visibility = Visibility.Collapsed;
            ErrorPanel.Visibility = Visibility.Visible;
        }
        finally
        {
            _image.Dispose();
        }
    }

    private void ShowPairs(IReadOnlyList<(string original, string translation)> pairs)
    {
        Log.Info($"Flash translate: {pairs.Count} pair(s)");
        PendingPanel.Visibility = Visibility.Collapsed;
        if (pairs.Count == 0)
        {
            EmptyText.Visibility = Visibility.Visible;
            return;
        }
        PairsList.ItemsSource = pairs.Select(p => new PairRow(p.original, p.translation)).ToList();
        PairsScroll.Visibility = Visibility.Visible;
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        Place();
    }

    /// <summary>
    /// Below the capture rect when the card fits there, else above it, inside the work area of the
    /// capture's monitor. Runs again whenever the card's height changes with its content.
    /// </summary>
    private void Place()
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd == IntPtr.Zero) return;
        var work = MonitorInfo.Info(MonitorInfo.GetMonitorContaining(
            _captureRect.Left, _captureRect.Top, _captureRect.Width, _captureRect.Height)).rcWork;
        var size = DpiHelper.DipToPixels(0, 0, ActualWidth, ActualHeight, this);
        var gap = DpiHelper.DipToPixels(0, 0, 8, 8, this).Width;
        int top = _captureRect.Bottom + gap;
        if (top + size.Height > work.Bottom)
            top = Math.Max(work.Top, _captureRect.Top - gap - size.Height);
        int left = Math.Max(work.Left, Math.Min(_captureRect.Left, work.Right - size.Width));
        SetWindowPos(hwnd, IntPtr.Zero, left, top, 0, 0, SWP_NOZORDER | SWP_NOACTIVATE | SWP_NOSIZE);
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) Close();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosed(EventArgs e)
    {
        _cts.Cancel();
        base.OnClosed(e);
    }

    private const uint SWP_NOSIZE = 0x0001;
    private const uint SWP_NOZORDER = 0x0004;
    private const uint SWP_NOACTIVATE = 0x0010;

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint hwnd, nint hwndAfter, int X, int Y, int cx, int cy, uint flags);
}
