/*
 * Holds a fixed, read-only list of three subscription plans, each built from positional Plan
 * arguments such as an id, a display name and a price string.
 */
using System.Collections.Generic;
using Fenvoria.Settings;

namespace Fenvoria.Translation.Billing;

/// <summary>
/// Fixed catalog of subscription plans.
/// </summary>
public static class Plans
{
    /// <summary>
    /// Backed by an array, so the list keeps declaration order: starter, then pro, then power.
    /// </summary>
    public static readonly IReadOnlyList<Plan> All = new[]
    {
        new Plan("starter", "Starter", "$3.99", "/ 月", 20000, "prod_STARTER_PLACEHOLDER", false, null, false),
        new Plan("pro",     "Pro",     "$7.99", "/ 月", 45000, "prod_PRO_PLACEHOLDER", false, null, true),
        new Plan("power",   "Power",  "$19.99", "/ 月", 135000, "prod_POWER_PLACEHOLDER", false, null, false),
    };
}
