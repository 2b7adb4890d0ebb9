// Part of the stand-in server for development on this machine.
// Stands in for billing. It is a plain stand-in that takes no payment: every user is unpaid,
// checkout is a page on this server saying so, and cancel, resume and plan changes answer that
// there is no active subscription. Nothing here can make a user paid.

namespace StandInServer;

public static class Billing
{
    public static void Map(RouteGroupBuilder api, WebApplication app, State state)
    {
        api.MapGet("/billing/subscription", (HttpContext http) =>
            Results.Json(new { balance = state.BalanceOf(http.CurrentUser()), subscription = (object?)null }));

        api.MapPost("/billing/checkout", async (HttpContext http) =>
        {
            var (ok, body, error) = await Api.ReadObjectAsync(http.Request);
            if (!ok) return Api.Error(400, error);
            var productId = Api.Str(body, "productId");
            if (string.IsNullOrWhiteSpace(productId)) return Api.Error(400, "'productId' is required");
            var checkout = state.NewCheckout(http.CurrentUser(), productId);
            return Results.Json(new
            {
                checkoutUrl = $"{http.Request.ServerBase()}/billing/checkout/{checkout.Id}",
                checkoutId = checkout.Id,
            });
        });

        api.MapPost("/billing/subscription/cancel", () => NoActiveSubscription());
        api.MapPost("/billing/subscription/resume", () => NoActiveSubscription());
        api.MapPost("/billing/subscription/change", async (HttpContext http) =>
        {
            var (ok, body, error) = await Api.ReadObjectAsync(http.Request);
            if (!ok) return Api.Error(400, error);
            if (string.IsNullOrWhiteSpace(Api.Str(body, "productId"))) return Api.Error(400, "'productId' is required");
            return NoActiveSubscription();
        });

        // The page the checkout URL opens in the browser.
        app.MapGet("/billing/checkout/{id}", (string id) =>
        {
            var checkout = state.FindCheckout(id);
            if (checkout is null) return Results.NotFound();
            return Api.Page("Checkout (stand-in)",
                $"Checkout {checkout.Id} for product {checkout.ProductId}, started by {checkout.User.Email} " +
                $"at {checkout.CreatedAt:yyyy-MM-dd HH:mm:ss} UTC.",
                "No payment is taken here. This is the development stand-in server; the account stays unpaid.");
        });
    }

    private static IResult NoActiveSubscription() => Api.Error(412, "no_active_subscription");
}
