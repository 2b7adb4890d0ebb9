namespace Fenvoria.Translation.Billing;

/// <summary>
/// A subscription plan shown on the plan picker. Display only.
/// SavePercent/IsFeatured are UI affordances for the annual row: the picker renders a "SAVE N%" badge and highlights the featured plan.
/// Both default to null/false.
/// </summary>
public sealed record Plan(
    string Tier,             // tier key
    string DisplayName,      // name shown to the user
    string PriceText,        // price as displayed
    string PeriodText,       // billing period note as displayed
    int EnergyQuota,         // quota included in the plan
    string CreemProductId,   // Creem product id for paid plans, empty for free
    bool IsAnnual,           // true = paid annually
    int? SavePercent = null, // renders as "SAVE N%" badge when present
    bool IsFeatured = false); // true → highlighted recommended pick
