/*
 * Matches the CalveVia.Online AssetTaxType members and order, so Percent is 0 and Amount is 1.
 */
namespace CalveVia.Client.Payment.AssetPayments
{
    public enum AssetTaxType
    {
        Percent,
        Amount
    }
}
