/*
 * Base for native places that wrap a single provider object of type T. JSON carries it as a
 * required "type" string, stored through the subclass's TypeString, and a required "object"
 * holding the wrapped value. All other queries are left to subclasses, which return true when they
 * answer a query and pass the answer through the out parameter.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CalveVia.Online;
using Newtonsoft.Json;
using Xamarin.Forms.Maps;

namespace CalveVia.Online.Geo
{
    [JsonObject(MemberSerialization.OptIn)]
    public abstract class TemplatedNativePlace<T> : INativePlace where T : class
    {
        [JsonProperty(PropertyName = "type", Required = Required.Always)]
        private string TypeJson
        {
            get => TypeString;
            set => TypeString = value;
        }

        protected abstract string TypeString { get; set; }

        protected T place;

        [JsonProperty(PropertyName = "object", Required = Required.Always)]
        protected T Object
        {
            get => place;
            set => place = value;
        }

        public TemplatedNativePlace() : this(null)
        {
        }

        public TemplatedNativePlace(T place)
        {
            this.place = place;
        }

        /// <summary>
        /// Always claims the query; validity only means a wrapped object is present, so a place
        /// built with the parameterless constructor stays invalid until Object is set.
        /// </summary>
        public virtual bool IsValid(out bool result)
        {
            result = place != null;

            return true;
        }

        public abstract bool IsStreet(out bool result);

        public abstract bool IsBuilding(out bool result);

        public abstract bool Location(out Position? result);

        public abstract bool LocationTask(Place parentPlace, CancellationToken? token, out Task<AsyncResult> result);

        public abstract bool GetText(bool isPrimary, bool? isExplicit, Place parentPlace, out string result);

        public abstract bool HasDetails(out bool result);

        public abstract bool DetailsTask(Place parentPlace, CancellationToken? token, out Task<AsyncResult> result);

        public abstract bool Serialize(ref object serializeObject, bool isCreate, Place parentPlace, out bool result);
    }
}
