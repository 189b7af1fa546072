/*
 * Async result that also carries a place wrapped in an address helper.
 */
namespace CalveVia.Client.Geo.GooglePlaces
{
	public class NativePlaceDetailsResult : AsyncResult
	{
		public IAddressHelper NativePlace { get; set; }
	}
}
