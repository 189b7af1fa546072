/*
 * Uses the same four members, in the same order, as the CalveVia.Online OperationMode enum, so the
 * implicit values 0–3 agree.
 */
namespace CalveVia.Client.Payment.AssetPayments
{
    public enum OperationMode
    {
        Host,
		Iframe,
		Redirect,
		Direct
    }
}
