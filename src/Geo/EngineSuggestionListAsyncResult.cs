/*
 * Async result that carries a list of suggested order points.
 */
using System.Collections.Generic;

namespace CalveVia.Client.Geo
{
    public class EngineSuggestionListAsyncResult : AsyncResult
    {
        public IEnumerable<Models.Order.Point> SuggestionList { get; set; }
    }
}
