/*
 * Models a place as a list of native place objects and answers each query (validity, street,
 * building, location, text, details, serialization) by delegating to them. Each query runs
 * NativePlaceListHelper.Search with its own type map, all defaulting to the subclass's
 * DefaultSearchMap. It then walks the matches and stops at the first one that returns true, taking
 * its out value. Each call overwrites that value, so if no match claims the query the last one's
 * answer is kept, and with no match at all the default false or null comes back. The list
 * round-trips through JSON as "NativePlaceList" via the native-place converter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalveVia.Online;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xamarin.Forms.Maps;

namespace CalveVia.Online.Geo
{
    [JsonObject(MemberSerialization.OptIn)]
    public abstract class Place
    {
        /// <summary>
        /// The list field starts null, and Remove, Clear, Search and enumeration all treat a null
        /// list as empty.
        /// </summary>
        public class NativePlaceListHelper : IEnumerable<INativePlace>
        {
            private IList<INativePlace> list;

            public void Add(INativePlace nativePlace)
            {
                Utilities.AddListItem(ref list, nativePlace, false);
            }

            public void Remove(INativePlace nativePlace)
            {
                list?.Remove(nativePlace);
            }

            public void Clear()
            {
                list?.Clear();
            }

            /// <summary>
            /// Each flag steers Search: null takes a match only while nothing has been found yet,
            /// false collects the first item of each type, and true returns that item alone at
            /// once.
            /// </summary>
            public class SearchTypeMap : Dictionary<Type, bool?> { }

            public class SearchResultMap : Dictionary<Type, INativePlace>
            {
                /// <summary>
                /// Keys are the exact types from the search map, so T must be one of them; a
                /// missing entry and an item that isn't a T both give null.
                /// </summary>
                public T Get<T>() where T : class
                {
                    return !Contains<T>() ? null : base[typeof(T)] as T;
                }

                public bool Contains<T>() where T : class
                {
                    return ContainsKey(typeof(T));
                }
            }

            /// <summary>
            /// Returns false with resultMap null on empty input or no match. Example: map {A:
            /// false, B: false} over [a1, b1, a2] yields {A: a1, B: b1}; a2 is skipped because A is
            /// already filled. With {A: true} the search stops at a1.
            /// </summary>
            public bool Search(SearchTypeMap searchMap, out SearchResultMap resultMap)
            {
                resultMap = null;

                if (searchMap == null || !searchMap.Any() || list == null || !list.Any()) return false;

                bool isStickyItem;

                foreach (var item in list)
                    foreach (var searchTypeItem in searchMap)
                        if (searchTypeItem.Key.IsAssignableFrom(item.GetType()))
                        {
                            // After the first hit, a null-flagged or already-filled entry ends the
                            // scan of this item, so later map entries are not tried for it.
                            if (resultMap != null)
                            {
                                if (!searchTypeItem.Value.HasValue || resultMap.ContainsKey(searchTypeItem.Key)) break;
                            }

                            isStickyItem = searchTypeItem.Value.HasValue && searchTypeItem.Value.Value;

                            if (resultMap == null)
                                resultMap = new SearchResultMap();
                            else if (isStickyItem) resultMap.Clear();

                            resultMap[searchTypeItem.Key] = item;

                            // An item fills at most one non-sticky entry before the next item is
                            // examined.
                            if (!isStickyItem) break;

                            return true;
                        }

                return resultMap != null ? resultMap.Any() : false;
            }

            IEnumerator<INativePlace> getEnumerator()
            {
                return list != null ? list.GetEnumerator() : Enumerable.Empty<INativePlace>().GetEnumerator();
            }

            public IEnumerator<INativePlace> GetEnumerator()
            {
                return getEnumerator();
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return getEnumerator();
            }
        }

        /// <summary>
        /// Created lazily by NativePlaceList; the queries read the field instead, so they don't
        /// create the helper just to find nothing.
        /// </summary>
        private NativePlaceListHelper nativePlaceList;

        [JsonProperty(PropertyName = "NativePlaceList", ItemConverterType = typeof(NativePlaceJsonConverter))]
        private IEnumerable<INativePlace> NativePlaceListJson
        {
            get
            {
                // An empty helper is exposed as null, the same as one that was never created.
                if (nativePlaceList != null && nativePlaceList.Any()) return nativePlaceList;

                return null;
            }

            set
            {
                // Null or empty input clears existing items without creating the helper.
                if (value == null || !value.Any())
                {
                    nativePlaceList?.Clear();

                    return;
                }

                nativePlaceList?.Clear();

                // Replaces rather than merges; adding through NativePlaceList creates the helper
                // when it doesn't exist yet.
                foreach (var item in value) NativePlaceList.Add(item);
            }
        }

        public NativePlaceListHelper NativePlaceList =>
            nativePlaceList ?? (nativePlaceList = new NativePlaceListHelper());

        /// <summary>
        /// False when no native place matches IsValidSearchMap; the other boolean queries and
        /// Location follow the same pattern with their own maps.
        /// </summary>
        public bool IsValid
        {
            get
            {
                var result = false;

                if (nativePlaceList != null && nativePlaceList.Search(IsValidSearchMap, out var resultMap))
                    foreach (var item in resultMap)
                        if (item.Value.IsValid(out result))
                            break;

                return result;
            }
        }

        public bool IsStreet
        {
            get
            {
                var result = false;

                if (nativePlaceList != null && nativePlaceList.Search(IsStreetSearchMap, out var resultMap))
                    foreach (var item in resultMap)
                        if (item.Value.IsStreet(out result))
                            break;

                return result;
            }
        }

        public bool IsBuilding
        {
            get
            {
                var result = false;

                if (nativePlaceList != null && nativePlaceList.Search(IsBuildingSearchMap, out var resultMap))
                    foreach (var item in resultMap)
                        if (item.Value.IsBuilding(out result))
                            break;

                return result;
            }
        }

        public Position? Location
        {
            get
            {
                Position? result = null;

                if (nativePlaceList != null && nativePlaceList.Search(LocationSearchMap, out var resultMap))
                    foreach (var item in resultMap)
                        if (item.Value.Location(out result))
                            break;

                return result;
            }
        }

        /// <summary>
        /// Null, not a task, when no matched native place supplies one, so callers must check
        /// before awaiting; GetDetailsAsync behaves the same.
        /// </summary>
        public Task<AsyncResult> GetLocationAsync(Place parentPlace, CancellationToken? token = null)
        {
            Task<AsyncResult> result = null;

            if (nativePlaceList != null && nativePlaceList.Search(LocationAsyncSearchMap, out var resultMap))
                foreach (var item in resultMap)
                    if (item.Value.LocationTask(parentPlace, token, out result))
                        break;

            return result;
        }

        protected Place()
        {
        }

        /// <summary>
        /// A null place leaves the list empty instead of adding a null entry.
        /// </summary>
        protected Place(INativePlace place)
        {
            if (place != null) NativePlaceList.Add(place);
        }

        public static Place Create()
        {
            return Create(null);
        }

        /// <summary>
        /// Every Place made here is the concrete ua.com.calvevia.online.Geo.Place.
        /// </summary>
        public static Place Create(INativePlace place)
        {
            return new ua.com.calvevia.online.Geo.Place(place);
        }

        /// <summary>
        /// The one map a subclass must supply; every query-specific map falls back to it unless
        /// overridden.
        /// </summary>
        protected abstract NativePlaceListHelper.SearchTypeMap DefaultSearchMap { get; }

        protected virtual NativePlaceListHelper.SearchTypeMap IsValidSearchMap => DefaultSearchMap;

        protected virtual NativePlaceListHelper.SearchTypeMap IsStreetSearchMap => DefaultSearchMap;

        protected virtual NativePlaceListHelper.SearchTypeMap IsBuildingSearchMap => DefaultSearchMap;

        protected virtual NativePlaceListHelper.SearchTypeMap LocationSearchMap => DefaultSearchMap;

        protected virtual NativePlaceListHelper.SearchTypeMap LocationAsyncSearchMap => DefaultSearchMap;

        /// <summary>
        /// Primary and secondary text both go through here; isExplicit and parentPlace reach the
        /// native place unchanged.
        /// </summary>
        protected string GetText(bool isPrimary, bool? isExplicit, Place parentPlace)
        {
            string result = null;

            if (nativePlaceList != null && nativePlaceList.Search(TextSearchMap, out var resultMap))
                foreach (var item in resultMap)
                    if (item.Value.GetText(isPrimary, isExplicit, parentPlace, out result))
                        break;

            return result;
        }

        protected virtual NativePlaceListHelper.SearchTypeMap TextSearchMap => DefaultSearchMap;

        public string GetPrimaryText(bool? isExplicit = null, Place parentPlace = null)
        {
            return GetText(true, isExplicit, parentPlace);
        }

        public string GetSecondaryText(bool? isExplicit = null, Place parentPlace = null)
        {
            return GetText(false, isExplicit, parentPlace);
        }

        public bool HasDetails
        {
            get
            {
                var result = false;

                if (nativePlaceList != null && nativePlaceList.Search(HasDetailsSearchMap, out var resultMap))
                    foreach (var item in resultMap)
                        if (item.Value.HasDetails(out result))
                            break;

                return result;
            }
        }

        protected virtual NativePlaceListHelper.SearchTypeMap HasDetailsSearchMap => DefaultSearchMap;

        public Task<AsyncResult> GetDetailsAsync(Place parentPlace, CancellationToken? token = null)
        {
            Task<AsyncResult> result = null;

            if (nativePlaceList != null && nativePlaceList.Search(DetailsAsyncSearchMap, out var resultMap))
                foreach (var item in resultMap)
                    if (item.Value.DetailsTask(parentPlace, token, out result))
                        break;

            return result;
        }

        protected virtual NativePlaceListHelper.SearchTypeMap DetailsAsyncSearchMap => DefaultSearchMap;

        /// <summary>
        /// serializeObject is handed by ref to each matched native place in turn, so one that
        /// returns false may still have replaced it for the next; the result is the claiming
        /// place's out flag.
        /// </summary>
        public bool Serialize(ref object serializeObject, bool isCreate, Place parentPlace)
        {
            var result = false;

            if (nativePlaceList != null && nativePlaceList.Search(DetailsAsyncSearchMap, out var resultMap))
                foreach (var item in resultMap)
                    if (item.Value.Serialize(ref serializeObject, isCreate, parentPlace, out result))
                        break;

            return result;
        }
    }
}
