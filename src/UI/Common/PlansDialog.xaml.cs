/*
 * Shows a modal plan picker and, for signed-in users, a panel to manage their subscription. Every
 * server call goes through a freshly built client. The cached subscription in _currentSub drives
 * both the manage panel and the plan-card labels, so RefreshManagePanelAsync, which ends by
 * calling UpdatePlanCardButtons, runs after every action that changes the subscription. A plan
 * click either starts a checkout in the system browser or, for a paid subscriber, asks for
 * confirmation and then changes the plan. Errors appear as toasts through ShowError, which accepts
 * either a localization key or a server message.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Fenvoria.Auth;
using Fenvoria.I18n;
using Fenvoria.Logging;
using Fenvoria.Translation;
using Fenvoria.UI.Toast;

namespace Fenvoria.UI.Common;

/// <summary>
/// Plan picker + subscription management. Two modes:
///   - User without an active subscription → pick a plan, click → opens Creem
///     checkout URL in the system browser.
///   - User with an active subscription → same plan cards but the current
///     tier is highlighted, and below the cards is a "Manage subscription"
///     panel with cancel / resume buttons.
///
/// Subscription state is refreshed when the window loads and whenever it is
/// activated again (at most once every 2s), so a finished checkout shows up
/// once the user returns from the browser.
/// </summary>
public partial class PlansDialog : Window
{
    private const string NoSubscriptionReason = "no_active_subscription";

    /// <summary>
    /// Last subscription read by RefreshManagePanelAsync. It is null when signed out, when the
    /// server reports none, or after a failed fetch. HasActiveSub, Plan_Click and the undo button
    /// all read it, so it can lag the server until the next refresh.
    /// </summary>
    private FenvoriaServerClient.MySubscriptionView _currentSub;

    public PlansDialog()
    {
        InitializeComponent();
        // Loaded fetches state for the first paint and does not touch the throttle timestamp used
        // by Activated.
        Loaded += async (_, __) => await RefreshManagePanelAsync();
        // Refreshes at most once per 2 s. Because the timestamp starts at DateTime.MinValue, the
        // first activation always passes. After that, a second activation 0.5 s after a refresh is
        // skipped.
        Activated += async (_, __) =>
        {
            var now = DateTime.UtcNow;
            if ((now - _lastActivatedRefreshUtc).TotalMilliseconds < 2_000) return;
            _lastActivatedRefreshUtc = now;
            await RefreshManagePanelAsync();
        };
    }
    /// <summary>
    /// UTC time of the last throttled refresh; using UTC keeps local clock shifts from distorting
    /// the 2 s window.
    /// </summary>
    private DateTime _lastActivatedRefreshUtc = DateTime.MinValue;

    public static void Show(Window owner)
    {
        // ShowDialog blocks until the window closes, so the caller resumes only after the user
        // dismisses it.
        new PlansDialog { Owner = owner }.ShowDialog();
    }

    /// <summary>
    /// Construct a fresh FenvoriaServerClient wired up to the shared auth
    /// session.
    /// </summary>
    private static FenvoriaServerClient MakeServerClient()
    {
        // The delegates read, persist and clear the shared session when the client needs them, so
        // session changes made elsewhere are seen at request time rather than captured here.
        return new FenvoriaServerClient(
            new FirebaseAuthClient(),
            () => AuthService.Shared.GetSession(),
            s => AuthService.Shared.PersistSession(s),
            () => AuthService.Shared.HandleServerSignOut());
    }

    private void TitlebarCloseButton_Click(object sender, RoutedEventArgs e) => Close();

    // ---- Tier helpers ----------------------------------------------------

    /// <summary>
    /// Position in the tier hierarchy. Used to classify upgrade (newTier &gt;
    /// currentTier) vs downgrade (newTier &lt; currentTier). Unknown tiers
    /// (never observed, but defensive) map to -1 so downstream comparisons
    /// fall through to the "default" branch.
    /// </summary>
    private static int TierRank(string tier) => tier switch
    {
        "free"    => 0,
        "starter" => 1,
        "pro"     => 2,
        "power"   => 3,
        _         => -1,
    };

    /// <summary>
    /// Reverse-lookup of tier from a Creem product id. Monthly and annual
    /// products of a tier map to the same tier string regardless of cadence.
    /// </summary>
    private static string TierFromProductId(string productId) => productId switch
    {
        "prod_STARTER_MONTHLY_PLACEHOLDER" => "starter", // Starter Monthly
        "prod_PRO_MONTHLY_PLACEHOLDER"     => "pro",     // Pro Monthly
        "prod_PRO_ANNUAL_PLACEHOLDER"      => "pro",     // Pro Annual
        "prod_POWER_MONTHLY_PLACEHOLDER"   => "power",   // Power Monthly
        "prod_POWER_ANNUAL_PLACEHOLDER"    => "power",   // Power Annual
        _                                  => "",
    };

    /// <summary>Monthly product id for a given tier. Used by the Undo Pending button.</summary>
    private static string ProductIdForTier(string tier) => tier switch
    {
        "starter" => "prod_STARTER_MONTHLY_PLACEHOLDER",
        "pro"     => "prod_PRO_MONTHLY_PLACEHOLDER",
        "power"   => "prod_POWER_MONTHLY_PLACEHOLDER",
        _         => "",
    };

    /// <summary>True if productId refers to an annual-cadence variant.</summary>
    private static bool IsAnnualProduct(string productId) =>
        productId == "prod_PRO_ANNUAL_PLACEHOLDER" || // Pro Annual
        productId == "prod_POWER_ANNUAL_PLACEHOLDER";  // Power Annual

    /// <summary>
    /// True when the current cached subscription is actively grandfathering
    /// the user on a paid tier. Canceled subs still count as "active" while
    /// the current period hasn't ended — the user has paid through
    /// PeriodEndMs and retains entitlements until then. Free and
    /// Expired tiers don't count.
    /// </summary>
    private bool HasActiveSub
    {
        get
        {
            // A missing subscription or the free tier never counts, whatever its status.
            if (_currentSub is null) return false;
            if (_currentSub.Tier == "free") return false;
            // Both 'active' and 'trialing' count, whatever the period end.
            if (_currentSub.Status is "active" or "trialing") return true;
            // A 'canceled' status with PeriodEndMs an hour ahead returns true; once that instant
            // passes, the same record returns false. Any other status, such as 'past_due' or
            // 'paused', falls through to false.
            if (_currentSub.Status == "canceled" &&
                _currentSub.PeriodEndMs > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
            {
                return true;
            }
            return false;
        }
    }

    // ---- Plan CTA -----------------------------------------------------

    private async void Plan_Click(object sender, RoutedEventArgs e)
    {
        // The product id comes from the button's Tag; a button without a non-empty string Tag is
        // ignored.
        if (sender is not Button btn) return;
        var productId = btn.Tag as string;
        if (string.IsNullOrEmpty(productId)) return;

        // Without an active paid subscription (free, expired, or canceled past its period end),
        // every click starts a fresh checkout rather than a plan change.
        if (!HasActiveSub)
        {
            await DoCreateCheckoutAsync(btn, productId);
            return;
        }

        // Already on this product — nothing to do.
        if (_currentSub != null && _currentSub.CreemProductId == productId) return;

        // An unrecognized product id maps to an empty tier. That never equals a real tier and
        // ranks -1, so it continues as a downgrade in DoChangePlanAsync.
        var targetTier = TierFromProductId(productId);
        if (_currentSub != null && targetTier == _currentSub.Tier)
        {
            // Cadence change (monthly ↔ annual within same tier).
            ShowError("Plans_Error_CadenceChangeNotSupported");
            return;
        }

        await DoChangePlanAsync(btn, productId, targetTier);
    }

    private async Task DoCreateCheckoutAsync(Button btn, string productId)
    {
        // Content is saved so finally can restore it, whether the call succeeds, returns early on
        // an empty URL, or throws.
        var originalContent = btn.Content;
        btn.IsEnabled = false;
        btn.Content = LocalizationManager.Instance.LookupString("Plans_CTA_Loading");

        try
        {
            var resp = await MakeServerClient().CreateCheckoutAsync(productId);
            // An empty URL leaves nothing to open, so the user gets an error toast instead.
            if (string.IsNullOrEmpty(resp.CheckoutUrl))
            {
                Log.Warn("PlansDialog: createCheckout returned empty url");
                ShowError("Plans_Error_NoCheckoutUrl");
                return;
            }

            OpenInBrowser(resp.CheckoutUrl);
            Log.Info($"PlansDialog: checkout opened (productId={productId}, checkoutId={resp.CheckoutId})");
        }
        catch (FenvoriaServerClient.NotAuthenticatedException)
        {
            ShowError("Plans_Error_NotSignedIn");
        }
        catch (FenvoriaServerClient.ServerException ex)
        {
            Log.Warn("PlansDialog: createCheckout failed kind=" + ex.Kind + ": " + ex.Message);
            // For FailedPrecondition, the server's message goes to ShowError. ShowError shows it
            // verbatim if it has a space or a non-key character, and otherwise looks it up as a
            // key.
            if (ex.Kind == "FailedPrecondition") ShowError(ex.Message);
            else ShowError("Plans_Error_Generic");
        }
        catch (Exception ex)
        {
            Log.Error($"PlansDialog: unexpected error: {ex}");
            ShowError("Plans_Error_Generic");
        }
        finally
        {
            btn.IsEnabled = true;
            btn.Content = originalContent;
        }
    }

    private async Task DoChangePlanAsync(Button btn, string productId, string targetTier)
    {
        var i18n = LocalizationManager.Instance;
        // Plan_Click only reaches here with an active subscription, but a refresh may have cleared
        // it since.
        if (_currentSub is null) return;

        var currentTier = _currentSub.Tier;
        var currentRank = TierRank(currentTier);
        var targetRank = TierRank(targetTier);
        // Equal ranks also count as not an upgrade, but Plan_Click has already filtered same-tier
        // picks. Current 'pro' (2) to 'power' (3) is an upgrade; 'pro' to 'starter' (1) is a
        // downgrade.
        var isUpgrade = targetRank > currentRank;

        var currentName = TierDisplayName(i18n, currentTier);
        var targetName = TierDisplayName(i18n, targetTier);
        // Only the downgrade text uses this date; it quotes the end of the current period.
        var effective = FormatDate(_currentSub.PeriodEndMs);

        string title;
        string body;
        string confirmLabel;
        if (!isUpgrade)
        {
            title = i18n.LookupString("Plans_Change_Confirm_Downgrade_Title");
            body = string.Format(
                i18n.LookupString("Plans_Change_Confirm_Downgrade_Body_Format"),
                currentName, targetName, effective);
            confirmLabel = i18n.LookupString("Plans_CTA_ConfirmDowngrade");
        }
        else
        {
            title = i18n.LookupString("Plans_Change_Confirm_Upgrade_Title");
            body = string.Format(
                i18n.LookupString("Plans_Change_Confirm_Upgrade_Body_Format"),
                currentName, targetName);
            confirmLabel = i18n.LookupString("Plans_CTA_ConfirmUpgrade");
        }

        // The dialog only collects the confirmation. The change runs in PerformChangePlanAsync,
        // whose task is discarded, so that method must catch its own exceptions, which its
        // catch-all does.
        InfoDialog.Show(
            this,
            title,
            title,
            body,
            confirmLabel,
            i18n.LookupString("Common_Cancel"),
            onPrimary: () => _ = PerformChangePlanAsync(btn, productId));
    }

    private async Task PerformChangePlanAsync(Button btn, string productId)
    {
        var i18n = LocalizationManager.Instance;
        // The button is captured before the confirm dialog and restored in finally unless the
        // refresh after a change has relabelled the cards (the new plan reads "current").
        var originalContent = btn.Content;
        // Set only after a successful change and refresh; it tells finally to leave the relabelled
        // button alone.
        var relabelled = false;
        // The button is disabled while the request runs so repeated clicks cannot send duplicate
        // changes.
        btn.IsEnabled = false;
        btn.Content = i18n.LookupString("Plans_CTA_Loading");

        try
        {
            var resp = await MakeServerClient().ChangePlanAsync(productId);

            // Reflect any balance adjustment reported by the server.
            if (resp.Balance > 0)
                Fenvoria.Auth.AuthService.Shared.UpdateBalance(resp.Balance);

            // Picks the success text from the server's change kind; any unrecognized kind gets the
            // generic body.
            var kindKey = resp.Kind switch
            {
                "upgrade"        => "Plans_Change_Upgrade_Success_Body",
                "downgrade"      => "Plans_Change_Downgrade_Success_Body",
                "cancel_pending" => "Plans_Change_UndoPending_Success_Body",
                _                => "Plans_Change_Generic_Success_Body",
            };

            var body = i18n.LookupString(kindKey);
            var title = i18n.LookupString("Plans_Change_Success_Title");
            ToastService.ShowSuccess(body, title);
            Log.Info($"PlansDialog: changePlan applied kind={resp.Kind} tier={resp.Tier} pendingTier={resp.PendingTier} balance={resp.Balance}");

            // The refresh rewrites every plan card, including btn, and catches its own errors.
            // Reaching the next line therefore means the cards show fresh state, which finally
            // must not overwrite.
            await RefreshManagePanelAsync();
            relabelled = true;
        }
        catch (FenvoriaServerClient.ServerException ex)
        {
            Log.Warn("PlansDialog: changePlan failed kind=" + ex.Kind + ": " + ex.Message);
            if (ex.Kind == "FailedPrecondition") ShowError(ex.Message);
            else ShowError("Plans_Error_Generic");
        }
        catch (Exception ex)
        {
            Log.Error($"PlansDialog: changePlan unexpected: {ex}");
            ShowError("Plans_Error_Generic");
        }
        finally
        {
            // On failure the button gets back its enabled state and its label from before the
            // click.
            if (!relabelled)
            {
                btn.IsEnabled = true;
                btn.Content = originalContent;
            }
        }
    }

    // ---- Manage sub panel ---------------------------------------------

    private async Task RefreshManagePanelAsync()
    {
        // Signed-out users get no manage panel, and the plan cards fall back to plain subscribe
        // buttons.
        if (!AuthService.Shared.IsSignedIn)
        {
            _currentSub = null;
            ManageSubPanel.Visibility = Visibility.Collapsed;
            UpdatePlanCardButtons();
            return;
        }

        try
        {
            var resp = await MakeServerClient().GetMySubscriptionAsync();
            _currentSub = resp.Subscription;
            // An expired record is kept in _currentSub, but HasActiveSub rejects it, so the cards
            // offer a new subscription.
            if (_currentSub == null || _currentSub.Status == "expired")
            {
                ManageSubPanel.Visibility = Visibility.Collapsed;
                UpdatePlanCardButtons();
                return;
            }

            var i18n = LocalizationManager.Instance;
            ManageSubTierText.Text = LookupTierLabel(i18n, _currentSub.Tier);
            ManageSubStatusText.Text = LookupStatusLabel(i18n, _currentSub.Status);
            // Each end of the period is formatted on its own; a missing timestamp shows as a dash
            // on that side.
            ManageSubPeriodText.Text = FormatDate(_currentSub.PeriodStartMs) +
                                       " → " +
                                       FormatDate(_currentSub.PeriodEndMs);

            // Every status other than 'canceled', including 'past_due' and 'paused', shows Cancel;
            // only 'canceled' shows Resume.
            var active = _currentSub.Status != "canceled";
            CancelSubButton.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
            ResumeSubButton.Visibility = active ? Visibility.Collapsed : Visibility.Visible;

            // Pending-change banner: "Your Pro plan will change to Starter on
            // 2026-05-23." Shows while a plan change waits to take effect at
            // the end of the current billing period.
            if (!string.IsNullOrEmpty(_currentSub.PendingTier)
                && !string.Equals(_currentSub.PendingTier, _currentSub.Tier, StringComparison.Ordinal)
                && (_currentSub.Status == "active" || _currentSub.Status == "trialing"))
            {
                // The banner needs three things: a non-empty pending tier, one that differs from
                // the current tier, and an active or trialing status. A canceled subscription
                // never shows it. The text gives the period end followed by the target tier's
                // name.
                var targetName = TierDisplayName(i18n, _currentSub.PendingTier);
                PendingChangeBannerText.Text = string.Format(
                    i18n.LookupString("Plans_PendingChange_Banner_Format"),
                    FormatDate(_currentSub.PeriodEndMs),
                    targetName);
                PendingChangeBanner.Visibility = Visibility.Visible;
            }
            else
            {
                PendingChangeBanner.Visibility = Visibility.Collapsed;
            }

            // The panel is shown only after all of its fields are filled.
            ManageSubPanel.Visibility = Visibility.Visible;
        }
        catch (FenvoriaServerClient.NotAuthenticatedException)
        {
            // The server rejected the session, which is handled like signing out, without a log
            // entry.
            _currentSub = null;
            ManageSubPanel.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            // Any other failure clears the cache, so the cards show subscribe buttons rather than
            // stale labels.
            _currentSub = null;
            Log.Warn("PlansDialog: getMySubscription failed: " + ex.Message);
            ManageSubPanel.Visibility = Visibility.Collapsed;
        }

        // Reached after success or either catch; the early returns above call it themselves.
        UpdatePlanCardButtons();
    }

    /// <summary>
    /// Rewrite the plan-card buttons to reflect current subscription state:
    /// none / upgrade-NewTier / downgrade-NewTier / current (disabled) for
    /// monthly cards, and hide annual cards when the user already has an
    /// active subscription (cadence switching is not supported).
    /// </summary>
    private void UpdatePlanCardButtons()
    {
        var i18n = LocalizationManager.Instance;
        // Read once so all three monthly buttons are judged against the same moment, since
        // HasActiveSub checks the current time.
        var hasActiveSub = HasActiveSub;
        // A missing subscription is ranked as 'free' (rank 0).
        var currentTier = _currentSub?.Tier ?? "free";

        UpdateMonthlyButton(StarterMonthlyButton, "starter", currentTier, hasActiveSub, i18n);
        UpdateMonthlyButton(ProMonthlyButton,     "pro",     currentTier, hasActiveSub, i18n);
        UpdateMonthlyButton(PowerMonthlyButton,   "power",   currentTier, hasActiveSub, i18n);

        // Subscribers can only pick monthly cards, because a cadence switch is rejected in
        // Plan_Click.
        var annualVisibility = hasActiveSub ? Visibility.Collapsed : Visibility.Visible;
        ProAnnualButton.Visibility   = annualVisibility;
        PowerAnnualButton.Visibility = annualVisibility;
    }

    private static void UpdateMonthlyButton(
        Button btn, string thisTier, string currentTier, bool hasActiveSub, LocalizationManager i18n)
    {
        // Without an active subscription every card reads Subscribe and stays enabled, whatever
        // tier is cached.
        if (!hasActiveSub)
        {
            btn.Content = i18n.LookupString("Plans_CTA_Subscribe");
            btn.IsEnabled = true;
            return;
        }

        var buttonRank = TierRank(thisTier);
        var currentRank = TierRank(currentTier);

        // Equal rank marks the current plan and disables it. For a current 'pro', Pro reads
        // current, Starter gets a downgrade label and Power an upgrade label.
        if (buttonRank == currentRank)
        {
            btn.Content = i18n.LookupString("Plans_CTA_CurrentPlan");
            btn.IsEnabled = false;
            return;
        }

        if (buttonRank > currentRank)
        {
            btn.Content = string.Format(
                i18n.LookupString("Plans_CTA_Upgrade_Format"),
                TierDisplayName(i18n, thisTier));
        }
        else
        {
            btn.Content = string.Format(
                i18n.LookupString("Plans_CTA_Downgrade_Format"),
                TierDisplayName(i18n, thisTier));
        }
        btn.IsEnabled = true;
    }

    private void CancelSub_Click(object sender, RoutedEventArgs e)
    {
        var i18n = LocalizationManager.Instance;
        // The confirm button runs PerformCancelAsync with its task discarded; that method catches
        // every exception itself.
        InfoDialog.Show(
            this,
            i18n.LookupString("Plans_Cancel_Confirm_Title"),
            i18n.LookupString("Plans_Cancel_Confirm_Title"),
            i18n.LookupString("Plans_Cancel_Confirm_Body"),
            i18n.LookupString("Plans_CancelSub"),
            i18n.LookupString("Plans_Cancel_Dismiss"),
            onPrimary: () => _ = PerformCancelAsync());
    }

    private async Task PerformCancelAsync()
    {
        var i18n = LocalizationManager.Instance;
        // Disabled while the request runs so repeated clicks cannot send duplicate cancel
        // requests.
        CancelSubButton.IsEnabled = false;
        var originalContent = CancelSubButton.Content;
        CancelSubButton.Content = i18n.LookupString("Plans_CTA_Loading");

        try
        {
            await MakeServerClient().CancelMySubscriptionAsync();
            ToastService.ShowSuccess(
                i18n.LookupString("Plans_Cancel_Success_Body"),
                i18n.LookupString("Plans_Cancel_Success_Title"));
            // The refresh hides Cancel and shows Resume once the status reads canceled. Finally
            // then re-enables the now hidden button.
            await RefreshManagePanelAsync();
        }
        catch (Exception ex)
        {
            Log.Warn("PlansDialog: cancelMySubscription failed: " + ex.Message);
            // Every failure, including a rejected session, gets the generic error.
            ShowError("Plans_Error_Generic");
        }
        finally
        {
            CancelSubButton.IsEnabled = true;
            CancelSubButton.Content = originalContent;
        }
    }

    private async void ResumeSub_Click(object sender, RoutedEventArgs e)
    {
        var i18n = LocalizationManager.Instance;
        ResumeSubButton.IsEnabled = false;
        var originalContent = ResumeSubButton.Content;
        ResumeSubButton.Content = i18n.LookupString("Plans_CTA_Loading");

        try
        {
            // There is no confirmation step; a single click resumes the subscription.
            await MakeServerClient().ResumeMySubscriptionAsync();
            ToastService.ShowSuccess(
                i18n.LookupString("Plans_Resume_Success_Body"),
                i18n.LookupString("Plans_Resume_Success_Title"));
            await RefreshManagePanelAsync();
        }
        catch (Exception ex)
        {
            Log.Warn("PlansDialog: resumeMySubscription failed: " + ex.Message);
            ShowError("Plans_Error_Generic");
        }
        finally
        {
            ResumeSubButton.IsEnabled = true;
            ResumeSubButton.Content = originalContent;
        }
    }

    private async void UndoPendingChange_Click(object sender, RoutedEventArgs e)
    {
        // Without a cached subscription there is no tier to revert to.
        if (_currentSub is null) return;
        var i18n = LocalizationManager.Instance;

        // Revert to the current tier's monthly product (annual cadence is
        // not handled here).
        var productId = ProductIdForTier(_currentSub.Tier);
        if (string.IsNullOrEmpty(productId))
        {
            ShowError("Plans_Error_Generic");
            return;
        }

        UndoPendingChangeButton.IsEnabled = false;
        var originalContent = UndoPendingChangeButton.Content;
        UndoPendingChangeButton.Content = i18n.LookupString("Plans_CTA_Loading");

        try
        {
            // The response's kind and balance are ignored here, unlike in PerformChangePlanAsync.
            await MakeServerClient().ChangePlanAsync(productId);
            var title = i18n.LookupString("Plans_Change_Success_Title");
            ToastService.ShowSuccess(i18n.LookupString("Plans_Change_UndoPending_Success_Body"), title);
            await RefreshManagePanelAsync();
        }
        catch (FenvoriaServerClient.ServerException ex)
        {
            Log.Warn("PlansDialog: undo pending failed kind=" + ex.Kind + ": " + ex.Message);
            if (ex.Kind == "FailedPrecondition") ShowError(ex.Message);
            else ShowError("Plans_Error_Generic");
        }
        catch (Exception ex)
        {
            Log.Error($"PlansDialog: undo pending unexpected: {ex}");
            ShowError("Plans_Error_Generic");
        }
        finally
        {
            // Restored in every case; after a successful refresh the banner holding this button is
            // usually collapsed anyway.
            UndoPendingChangeButton.IsEnabled = true;
            UndoPendingChangeButton.Content = originalContent;
        }
    }

    // ---- Display helpers ----------------------------------------------

    private static string LookupTierLabel(LocalizationManager i18n, string tier) => tier switch
    {
        "starter" => i18n.LookupString("Plans_Tier_Starter") + " · $3.99/mo",
        "pro"     => i18n.LookupString("Plans_Tier_Pro") + " · $7.99/mo",
        "power"   => i18n.LookupString("Plans_Tier_Power") + " · $19.99/mo",
        _         => i18n.LookupString("Plans_Tier_Free"),
    };

    /// <summary>
    /// Any unknown or empty tier is shown with the Free name instead of an empty string.
    /// </summary>
    private static string TierDisplayName(LocalizationManager i18n, string tier) => tier switch
    {
        "starter" => i18n.LookupString("Plans_Tier_Starter"),
        "pro"     => i18n.LookupString("Plans_Tier_Pro"),
        "power"   => i18n.LookupString("Plans_Tier_Power"),
        _         => i18n.LookupString("Plans_Tier_Free"),
    };

    /// <summary>
    /// Unknown statuses show the raw server value rather than failing.
    /// </summary>
    private static string LookupStatusLabel(LocalizationManager i18n, string status) => status switch
    {
        "active"   => i18n.LookupString("Plans_Status_Active"),
        "trialing" => i18n.LookupString("Plans_Status_Trialing"),
        "paused"   => i18n.LookupString("Plans_Status_Paused"),
        "past_due" => i18n.LookupString("Plans_Status_PastDue"),
        "canceled" => i18n.LookupString("Plans_Status_Canceled"),
        "expired"  => i18n.LookupString("Plans_Status_Expired"),
        _          => status,
    };

    private static string FormatDate(long ms)
    {
        // Zero or a negative value means no date; 0 gives the dash.
        if (ms <= 0) return "—";
        try
        {
            // Values outside the range DateTimeOffset supports throw, and the catch turns them
            // into the dash. The date uses the local time zone, so an instant near midnight UTC
            // can show a different day in different time zones.
            var dt = DateTimeOffset.FromUnixTimeMilliseconds(ms);
            return dt.ToLocalTime().ToString("yyyy-MM-dd");
        }
        catch
        {
            return "—";
        }
    }

    private static void OpenInBrowser(string url)
    {
        try
        {
            // UseShellExecute lets the shell open the URL with the default browser. On .NET Core
            // it defaults to false, and starting a URL would then fail.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // A launch failure is only logged; the caller gets no signal.
            Log.Error("PlansDialog: failed to launch browser: " + ex.Message);
        }
    }

    private void ShowError(string i18nKeyOrMessage)
    {
        var i18n = LocalizationManager.Instance;
        try
        {
            // Text with a space or any character outside ASCII letters, digits and underscore is
            // shown verbatim; otherwise it is looked up as a key. 'Plans_Error_Generic' is looked
            // up, while 'Plan already canceled.' is shown as-is.
            var resolved = (i18nKeyOrMessage.Contains(' ') ||
                            !IsAsciiAlphanumericUnderscore(i18nKeyOrMessage))
                ? i18nKeyOrMessage
                : i18n.LookupString(i18nKeyOrMessage);

            var title = i18n.LookupString("Plans_Error_Title");
            ToastService.ShowError(resolved, title);
        }
        catch (Exception ex)
        {
            // A null argument throws on Contains and ends up here, as does any failure while
            // showing the toast.
            Log.Warn("PlansDialog: toast error: " + ex.Message);
        }
    }

    private static bool IsAsciiAlphanumericUnderscore(string s)
    {
        // Returns false at the first character outside a-z, A-Z, 0-9 and underscore.
        foreach (var c in s)
        {
            var ok = (c is >= 'a' and <= 'z') ||
                     (c is >= 'A' and <= 'Z') ||
                     (c is >= '0' and <= '9') ||
                     c == '_';
            if (!ok) return false;
        }
        // An empty string returns false, so ShowError displays it as-is instead of looking it up.
        return s.Length > 0;
    }
}
