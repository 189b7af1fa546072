/*
 * Numbers eight order options with explicit int values 0 through 7.
 */
namespace CalveVia.Client.Models.Order
{
    public enum Parameter: int
    {
		Conditioner  = 0,
		Baggage      = 1, 
		Animal       = 2,
		Check        = 3,
		Courier      = 4,
		ByHour       = 5,
		ViaCity      = 6,
		Terminal     = 7
    }
}
