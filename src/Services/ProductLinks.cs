/*
 * Holds fixed destination strings for the website, donation, social, store-review and support
 * links. It also builds support mailto links with a chosen subject.
 */
namespace BraroFen.Services;

public static class ProductLinks
{
    public const string Website = "https://vendor.example";

    public const string Donation = "https://vendor.example/donate";

    public const string BuyMeACoffee = "https://buymeacoffee.com/vendor";

    public const string XProfile = "https://x.com/vendor";

    public const string StoreReview = "ms-windows-store://review/?ProductId=YOUR_PRODUCT_ID";

    public const string SupportEmail = "support@vendor.example";

    public const string DocumentCorrectionBetaFeedback = "mailto:support@vendor.example?subject=Taldetix%20PDF%20Tools%20-%20Document%20Correction%20Beta%20Feedback";

    public static string CreateSupportEmail(string subject = "BraroFen Support")
    {
        // The subject is escaped so that spaces and symbols form a valid query value; for example,
        // a space becomes %20.
        var escaped = Uri.EscapeDataString(subject);
        return $"mailto:{SupportEmail}?subject={escaped}";
    }
}
