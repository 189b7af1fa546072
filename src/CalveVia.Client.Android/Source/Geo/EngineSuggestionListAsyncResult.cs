using System.Collections.Generic;

namespace CalveVia.Online.Geo
{
    public class EngineSuggestionListAsyncResult : AsyncResult
    {
        public IEnumerable<OrderPoint> SuggestionList { get; set; }
    }
}
