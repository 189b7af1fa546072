/*
 * Wraps one or more platform-specific native place objects behind a single Place and answers each
 * query by handing it to the native places that match. Each public query asks
 * NativePlaceListHelper.Search for the native places whose types appear in that query's search
 * map. It then walks the result and stops at the first INativePlace call that returns true, whose
 * out value becomes the answer; with no list or no match the default, false or null, comes back.
 * Subclasses steer this by overriding the virtual search maps. Json.NET stores the native list
 * through an opt-in property, PlaceJsonConverter rebuilds Place instances through their non-public
 * constructor, and TemplatedNativePlace gives each native place a typed wrapped object plus a type
 * tag for that JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using CalveVia.Client.Common;

namespace CalveVia.Client.Geo
{
    /// <summary>
    /// With opt-in serialization only members marked JsonProperty are read or written, which here
    /// means just the private NativePlaceListJson.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class Place
    {
        #region Private data

        /// <summary>
        /// Shared map returned by SearchMap for every query by default; Search returns false for a
        /// map with no entries, so queries using it find nothing unless entries are added to it.
        /// </summary>
        static readonly Place.NativePlaceListHelper.SearchTypeMap _searchMap = new Place.NativePlaceListHelper.SearchTypeMap();

        /// <summary>
        /// Backing field, null until NativePlaceList is first read; the query members test this
        /// field directly so that reading a Place never allocates the helper.
        /// </summary>
        Place.NativePlaceListHelper nativePlaceList;

        #endregion

        #region Constructors

        /// <summary>
        /// Protected, so only Create, subclasses and PlaceJsonConverter (through Activator with
        /// nonPublic true) can build a Place this way.
        /// </summary>
        protected Place() { }

        /// <summary>
        /// Two Places are equal when they give the same IsValid, IsBuilding, IsStreet, primary text
        /// and secondary text, so different native lists can still compare equal; every comparison
        /// reruns those searches. A non-Place argument falls back to object reference equality,
        /// which is false for null.
        /// </summary>
        public override bool Equals(object other)
        {
            Place otherPlace = other as Place;
            if (otherPlace == null)
                return base.Equals(other);

            return IsValid == otherPlace.IsValid
                   && IsBuilding == otherPlace.IsBuilding
                   && IsStreet == otherPlace.IsStreet
                   && GetPrimaryText() == otherPlace.GetPrimaryText()
                   && GetSecondaryText() == otherPlace.GetSecondaryText();
        }

        public override int GetHashCode()
        {
            // Formats the same five values Equals compares, so equal Places get equal hashes; e.g.
            // a valid street with primary text A and null secondary text gives
            // IsValid=True,IsBuilding=False,IsStreet=True,PrimaryText=A,SecondaryText= because
            // null formats as empty.
            string hashPrep = string.Format("IsValid={0},IsBuilding={1},IsStreet={2},PrimaryText={3},SecondaryText={4}"
                                            , IsValid, IsBuilding, IsStreet, GetPrimaryText(), GetSecondaryText());
            return hashPrep.GetHashCode();
        }

        /// <summary>
        /// A null native place leaves the field null, so the Place has no list at all rather than
        /// an empty one.
        /// </summary>
        protected Place(INativePlace place)
        {
            if (place != null)
                NativePlaceList.Add(place);
        }

        /// <summary>
        /// Gives an empty Place whose queries all return their defaults.
        /// </summary>
        public static Place Create()
        {
            return Create(null);
        }

        /// <summary>
        /// Always builds the base Place type, never a subclass, so the default search maps apply to
        /// it.
        /// </summary>
        public static Place Create(INativePlace place)
        {
            return new Place(place);
        }

        #endregion

        #region Serialization

        /// <summary>
        /// Json.NET reaches this private property because of the attribute, and every element is
        /// read and written through NativePlaceJsonConverter.
        /// </summary>
        [JsonProperty(PropertyName = "NativePlaceList", ItemConverterType = typeof(NativePlaceJsonConverter))]
        IEnumerable<INativePlace> NativePlaceListJson
        {
            get
            {
                var npl = nativePlaceList;
                // An empty or missing list is reported as null rather than as an empty sequence.
                return (npl != null && npl.Any()) ? npl : null;
            }
            set
            {
                // Null or empty input only empties a list that already exists and never allocates
                // one.
                if (value == null || !value.Any())
                {
                    if (nativePlaceList != null)
                        nativePlaceList.Clear();
                    return;
                }
                // Existing entries are dropped first, so populating a reused Place replaces its
                // native places instead of appending to them.
                if (nativePlaceList != null)
                    nativePlaceList.Clear();
                // Goes through the NativePlaceList getter so the helper is created on demand.
                foreach (var npl in value)
                    NativePlaceList.Add(npl);
            }
        }

        #endregion

        #region Public properties and methods

        public NativePlaceListHelper NativePlaceList
        {
            get
            {
                // Lazily creates the helper, so anything added through this property always lands
                // in a live list.
                if (nativePlaceList == null)
                    nativePlaceList = new NativePlaceListHelper();
                return nativePlaceList;
            }
        }

        /// <summary>
        /// Struggling to come up with a name for this "property".... meh
        /// </summary>
        public bool IsValid
        {
            get
            {
                bool result = false;
                NativePlaceListHelper.SearchResultMap resultMap;
                // Each matching native place is asked in turn; the first one whose IsValid returns
                // true supplies the answer, and with no list or no match the result stays false.
                if (nativePlaceList != null && nativePlaceList.Search(IsValidSearchMap, out resultMap))
                {
                    foreach (var place in resultMap)
                    {
                        if (place.Value.IsValid(out result))
                            //found it
                            break;
                    }
                }
                //return false
                return result;
            }
        }

        public bool IsStreet
        {
            get
            {
                bool result = false;
                NativePlaceListHelper.SearchResultMap resultMap;
                // Same lookup as IsValid but through IsStreetSearchMap, so a subclass can route
                // street checks to different native types.
                if (nativePlaceList != null && nativePlaceList.Search(IsStreetSearchMap, out resultMap))
                {
                    foreach (var place in resultMap)
                    {
                        if (place.Value.IsStreet(out result))
                            //found it
                            break;
                    }
                }
                //return false
                return result;
            }
        }

        public bool IsBuilding
        {
            get
            {
                bool result = false;
                NativePlaceListHelper.SearchResultMap resultMap;
                if (nativePlaceList != null && nativePlaceList.Search(IsBuildingSearchMap, out resultMap))
                {
                    foreach (var place in resultMap)
                    {
                        if (place.Value.IsBuilding(out result))
                            //found it
                            break;
                    }
                }
                //return false
                return result;
            }
        }

        public ILocationPosition Location
        {
            get
            {
                ILocationPosition result = null;
                NativePlaceListHelper.SearchResultMap resultMap;
                // Stays null when no native place offers a position.
                if (nativePlaceList != null && nativePlaceList.Search(LocationSearchMap, out resultMap))
                {
                    foreach (var place in resultMap)
                    {
                        if (place.Value.Location(out result))
                            //found it
                            break;
                    }
                }
                //null
                return result;
            }
        }

        /// <summary>
        /// Asynchronous call to get a location. A null task is returned when no native place provides one.
        /// </summary>
        /// <param name="parentPlace">parent place typically represents the parent city or locality</param>
        /// <param name="token">cancellation support</param>
        public Task<AsyncResult> GetLocationAsync(Place parentPlace, CancellationToken? token = null)
        {
            Task<AsyncResult> result = null;
            NativePlaceListHelper.SearchResultMap resultMap;
            // The task comes from the native place and is returned as is; this method does not
            // await it and passes parentPlace and the token through unchanged.
            if (nativePlaceList != null && nativePlaceList.Search(LocationAsyncSearchMap, out resultMap))
            {
                foreach (var place in resultMap)
                {
                    if (place.Value.LocationTask(parentPlace, token, out result))
                        //found it
                        break;
                }
            }
            //null
            return result;
        }

        /// <summary>
        /// Abstract getter for our public property GetPrimaryText() and GetSecondaryText(). No property for this because it MIGHT need additional params in the future...
        /// </summary>
        /// <param name="isPrimary">indicates whether to return the primary or secondary text</param>
        protected string GetText(bool isPrimary, bool? isExplicit, Place parentPlace)
        {
            string result = null;
            NativePlaceListHelper.SearchResultMap resultMap;
            // isExplicit and parentPlace go straight to the native place, which decides what they
            // mean.
            if (nativePlaceList != null && nativePlaceList.Search(TextSearchMap, out resultMap))
            {
                foreach (var place in resultMap)
                {
                    if (place.Value.GetText(isPrimary, isExplicit, parentPlace, out result))
                        //found it
                        break;
                }
            }
            //null sry
            return result;
        }

        public string GetPrimaryText(bool? isExplicit = null, Place parentPlace = null)
        {
            // Equals and GetHashCode call the parameterless forms, so they compare text with no
            // explicit flag and no parent place.
            return GetText(true, isExplicit, parentPlace);
        }

        public string GetSecondaryText(bool? isExplicit = null, Place parentPlace = null)
        {
            return GetText(false, isExplicit, parentPlace);
        }

        /// <summary>
        /// Does it have any extra details?
        /// </summary>
        public bool HasDetails
        {
            get
            {
                bool result = false;
                NativePlaceListHelper.SearchResultMap resultMap;
                if (nativePlaceList != null && nativePlaceList.Search(HasDetailsSearchMap, out resultMap))
                {
                    foreach (var place in resultMap)
                    {
                        if (place.Value.HasDetails(out result))
                            //found it
                            break;
                    }
                }
                //false
                return result;
            }
        }

        public Task<AsyncResult> GetDetailsAsync(Place parentPlace, CancellationToken? token = null)
        {
            Task<AsyncResult> result = null;
            NativePlaceListHelper.SearchResultMap resultMap;
            // Mirrors GetLocationAsync, asking each matching native place's DetailsTask instead.
            if (nativePlaceList != null && nativePlaceList.Search(DetailsAsyncSearchMap, out resultMap))
            {
                foreach (var place in resultMap)
                {
                    if (place.Value.DetailsTask(parentPlace, token, out result))
                        break;
                }
            }
            //null
            return result;
        }


        public bool Serialize(ref object serializeObject, bool isCreate, Place parentPlace)
        {
            bool result = false;
            NativePlaceListHelper.SearchResultMap resultMap;
            // serializeObject is passed by ref so the handling native place can replace the
            // caller's object; the returned bool is that native place's own out value, false when
            // nothing matches.
            if (nativePlaceList != null && nativePlaceList.Search(DetailsAsyncSearchMap, out resultMap))
            {
                foreach (var place in resultMap)
                {
                    if (place.Value.Serialize(ref serializeObject, isCreate, parentPlace, out result))
                        break;
                }
            }
            //not valid
            return result;
        }

        #endregion

        #region Protected properties and methods

        /// <summary>
        /// Default search map, replaces ugly lines that looked like "If (kind == k1 || kind == k2 || kind == k3..."... etc... ye right
        /// </summary>
        public static NativePlaceListHelper.SearchTypeMap SearchMap { get { return _searchMap; } }

        /// <summary>
        /// Search maps for each native place method. Sub classes should override these to get the right results
        /// </summary>
        protected virtual NativePlaceListHelper.SearchTypeMap IsValidSearchMap { get { return Place.SearchMap; } }
        protected virtual NativePlaceListHelper.SearchTypeMap IsStreetSearchMap { get { return Place.SearchMap; } }
        protected virtual NativePlaceListHelper.SearchTypeMap IsBuildingSearchMap { get { return Place.SearchMap; } }
        protected virtual NativePlaceListHelper.SearchTypeMap LocationSearchMap { get { return Place.SearchMap; } }
        protected virtual NativePlaceListHelper.SearchTypeMap LocationAsyncSearchMap { get { return Place.SearchMap; } }
        protected virtual NativePlaceListHelper.SearchTypeMap TextSearchMap { get { return Place.SearchMap; } }
        protected virtual NativePlaceListHelper.SearchTypeMap HasDetailsSearchMap { get { return Place.SearchMap; } }
        protected virtual NativePlaceListHelper.SearchTypeMap DetailsAsyncSearchMap { get { return Place.SearchMap; } }

        /// <summary>
        /// Helper class for A) ease of searching, storing and accessing native places. B) json serialization
        /// </summary>
        public class NativePlaceListHelper : IEnumerable<INativePlace>
        {
            #region Private properties and methods

            /// <summary>
            /// Starts null; Remove, Clear, Search and enumeration all treat a null list as empty.
            /// </summary>
            IList<INativePlace> list;

            #endregion

            #region Public properties and methods

            public void Add(INativePlace nativePlace) { Client.Utilities.AddListItem(ref list, nativePlace, false); }

            public void Remove(INativePlace nativePlace)
            {
                if (list != null)
                    list.Remove(nativePlace);
            }

            public void Clear()
            {
                if (list != null)
                    list.Clear();
            }

            /// <summary>
            /// Keys are native place types matched with IsAssignableFrom, so a base class or
            /// interface key matches its implementations; the nullable value picks the mode
            /// described on Search.
            /// </summary>
            public class SearchTypeMap : Dictionary<Type, bool?> { }

            /// <summary>
            /// Entries are keyed by the search map's key type, not by the concrete type of the
            /// stored place.
            /// </summary>
            public class SearchResultMap : Dictionary<Type, INativePlace>
            {
                public T Get<T>() where T : class
                {
                    // Looks up typeof(T) exactly, so T must equal a key that was in the search
                    // map; a stored place that is not a T also gives null because of the as cast.
                    return ((Contains<T>()) ? this[typeof(T)] as T : null);
                }

                public bool Contains<T>() where T : class
                {
                    return ContainsKey(typeof(T));
                }
            }

            /// <summary>
            /// Performs a search using the provided search dictionary. SearchTypeMap should have a type as key and a nullable bool as value where:
            ///  --- true:  the first matching native place is the only result and the search stops right away.
            ///  --- false: the first matching native place of that type is kept, later ones of the same type are skipped.
            ///  --- null:  every matching native place is taken, the last one of each type wins.
            /// </summary>
            public bool Search(SearchTypeMap searchMap, out SearchResultMap resultMap)
            {
                // resultMap stays null on every early false return.
                resultMap = null;
                if (searchMap == null || !searchMap.Any() || list == null || !list.Any())
                    return false;

                // Outer loop over native places in list order, inner loop over map entries; each
                // place is stored under at most one key, the first matching entry in the map's
                // enumeration order, since both store paths leave the inner loop.
                foreach (var place in list)
                    foreach (var pair in searchMap)
                        if (pair.Key.IsAssignableFrom(place.GetType()))
                        {
                            // For a key marked true or false that already holds a place, this
                            // later place is skipped entirely, even if another key would match it.
                            // E.g. map {A:false} with list [a1, a2] keeps a1, while {A:null}
                            // bypasses this check and a2 overwrites a1.
                            if (resultMap != null && pair.Value != null && resultMap.ContainsKey(pair.Key))
                                break;

                            //interruptible tells us if its an early out
                            bool interruptible = pair.Value != null && (bool)pair.Value;
                            // A true entry clears whatever was gathered for other keys: with
                            // {A:null, B:true} and list [a1, b1], a1 is stored, then b1 clears it
                            // and the result holds only b1.
                            if (resultMap == null)
                                resultMap = new SearchResultMap();
                            else if (interruptible) //clear it out since we dont need it
                                resultMap.Clear();

                            resultMap[pair.Key] = place;

                            // Other entries end the inner loop and move on to the next place; a
                            // true entry returns at once with a single result.
                            if (!interruptible)
                                break;
                            else
                                return true;
                        }

                // Reached only when no true entry matched; a created map always holds at least one
                // entry.
                return resultMap != null && resultMap.Any();
            }

            #endregion

            #region IEnumerable

            /// <summary>
            /// A null list enumerates as empty, which lets NativePlaceListJson call Any on a fresh
            /// helper.
            /// </summary>
            IEnumerator<INativePlace> getEnumerator() { return (list != null) ? list.GetEnumerator() : Enumerable.Empty<INativePlace>().GetEnumerator(); }

            public IEnumerator<INativePlace> GetEnumerator() { return getEnumerator(); }
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return getEnumerator(); }

            #endregion
        }

        #endregion
    }

    /// <summary>
    /// Applies to Place and every subclass, and only for reading; Json.NET writes Place normally
    /// because CanWrite is false.
    /// </summary>
    public class PlaceJsonConverter : 
        JsonConverter
    {

        #region JsonConverter Overrides
        public override bool CanConvert(Type objectType)
        {
            return (typeof(Place).IsAssignableFrom(objectType));
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            switch (reader.TokenType)
            {
                case Newtonsoft.Json.JsonToken.StartObject:
                    // nonPublic true reaches Place's protected parameterless constructor, and the
                    // requested objectType is created, so a subclass used as the declared type
                    // keeps its own search maps; Populate then fills NativePlaceListJson.
                    var place = Activator.CreateInstance(objectType, true);
                    serializer.Populate(reader, place);
                    return place;
                case Newtonsoft.Json.JsonToken.Null:
                    return null;
                default:
                    // Any other token, such as an array or string, stops deserialization with
                    // JsonReaderException.
                    throw new JsonReaderException("expected null or object token but received " + reader.TokenType.ToString());
            }
        }

        // the object itself is serialized as it is, not through this converter again
        public override bool CanWrite => false;

        /// <summary>
        /// Json.NET does not call this while CanWrite is false.
        /// </summary>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            //just serialize the object itself
            serializer.Serialize(writer, value);
        }

        #endregion

    }

    /// <summary>
    /// Base class... implements some basic functionality because I realized that we would be repeating ourselves a lot, Type, Object
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public abstract class TemplatedNativePlace<T> : 
        INativePlace where T : class
    {
        #region Protected Data

        /// <summary>
        /// The wrapped platform object; IsValid reports false while it is null.
        /// </summary>
        protected T place;

        #endregion

        #region Serialized Properties

        /// <summary>
        /// Required.Always makes Json.NET reject an object without a type key; both directions go
        /// through the subclass's TypeString.
        /// </summary>
        [JsonProperty(PropertyName = "type", Required = Required.Always)]
        string TypeJson 
        { 
            get { return TypeString; }
            set { TypeString = value; }
        }

        /// <summary>
        /// Also required, so JSON without an object key cannot be read; the value is read as T by
        /// the serializer.
        /// </summary>
        [JsonProperty(PropertyName = "object", Required = Required.Always)]
        protected T Object 
        {
            get { return place; }
            set { place = value; }    
        }

        #endregion

        #region public methods/ properties

        /// <summary>
        /// Always reports that it handled the call, so in Place.IsValid the first matching
        /// templated place decides, and it answers true only when it wraps an object.
        /// </summary>
        public virtual bool IsValid(out bool result) { result = place != null; return true; }

        #endregion

        #region abstract methods

        /// <summary>
        /// Subclasses supply the type tag, and the setter receives the value read from JSON.
        /// </summary>
        protected abstract string TypeString { get; set; }
        /// <summary>
        /// Each method returns true when it handled the request and sets result; Place stops at the
        /// first true.
        /// </summary>
        public abstract bool IsStreet(out bool result);
        public abstract bool IsBuilding(out bool result);
        public abstract bool Location(out ILocationPosition result);
        public abstract bool LocationTask(Place parentPlace, CancellationToken? token, out Task<AsyncResult> result);
        public abstract bool GetText(bool isPrimary, bool? isExplicit, Place parentPlace, out string result);
        public abstract bool HasDetails(out bool result);
        public abstract bool DetailsTask(Place parentPlace, CancellationToken? token, out Task<AsyncResult> result);
        public abstract bool Serialize(ref object serializeObject, bool isCreate, Place parentPlace, out bool result);

        #endregion

        #region Constructors

        /// <summary>
        /// Leaves place null until Json.NET or a subclass fills it through Object.
        /// </summary>
        public TemplatedNativePlace() : this(null) { }
        public TemplatedNativePlace(T place) { this.place = place; }

        #endregion

    }

}
