using Android.Content;
using Android.OS;
using Android.Runtime;
using CalveVia.Online.Geo;
using CalveVia.Online.OrderApi;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms.Maps;

namespace CalveVia.Online
{
	[JsonObject(MemberSerialization.OptIn)]
	public class Order
	{
		public Order() {}

		public Order(Order source)
		{
			Id = source.Id;
			CheckStandardCarType(source.CarType);
			Notes = source.Notes;
			Datetime = source.Datetime;
			ParameterSetHelper.Add(source.ParameterSet);
			IdleTime = source.IdleTime;
			CheckPaymentMethod(source.Payment);
			CreatedDatetime = source.CreatedDatetime;
			PointListHelper.Add(source.PointList);
		}

		[JsonProperty]
		public string Id { get; set; }


		[JsonProperty, JsonConverter(typeof(OrderPaymentMethodJsonConverter))]
		public OrderPaymentMethod Payment { get; set; }

		public bool CheckPaymentMethod(OrderPaymentMethod paymentMethod)
		{
			var ret = true;

			if(App.Current.OrderApi?.Payment == null)
			{
				paymentMethod = null;
				ret = false;
			}
			else
			{
				var list = App.Current.OrderPaymentMethodList;
				if(paymentMethod == null || list?.Contains(paymentMethod) == false)
				{
					paymentMethod = list?.Where(pm => pm.IsDefault).FirstOrDefault()
							?? list?.Where(pm => pm.Mode == OrderPaymentMethodEnum.Cash).FirstOrDefault();
					ret = false;
				}
			}

			Payment = paymentMethod;

			return ret;
		}
		public bool CheckPaymentMethod()
			=> CheckPaymentMethod(Payment);



		[JsonConverter(typeof(StringEnumConverter))]
		[JsonProperty(PropertyName = "CarType")]
		private OrderCarType.DefaultKey? CarTypeKey
		{
			set
			{
				if(value != null)
					CarType = OrderCarType.GetDefault(value.Value);
			}
		}

		[JsonProperty(PropertyName = "CarTypeObject"), JsonConverter(typeof(OrderCarTypeJsonConverter))]
		public OrderCarType CarType { get; set; }

		public bool CheckStandardCarType(OrderCarType carType)
		{
			var s = App.Current.OrderApi?.AvailableCarTypes?.Where(ct => ct.IsStandard)?.FirstOrDefault();

			if(s != null && (carType == null || carType.IsStandard || carType.GetHashCode() == s.GetHashCode()))
			{
				CarType = s;
				return false;
			}
			else
			{
				CarType = carType;
				return true;
			}
		}

		public bool CheckStandardCarType()
			=> CheckStandardCarType(CarType);

		[JsonProperty]
		public string Notes { get; set; }



		[JsonProperty]
		public DateTime? CreatedDatetime { get; set; }

		[JsonProperty]
		public DateTime? Datetime { get; set; }

		[JsonProperty]
		public int IdleTime { get; set; }

		private OrderParameterSet parameterSet;
		[JsonProperty(ItemConverterType = typeof(StringEnumConverter))]
		public OrderParameterSet ParameterSet
		{
			get { return parameterSet; }
			protected set { parameterSet = (value != null && value.Any()) ? value : null; }
		}
		public class ParameterSetHelperClass
		{
			Order order;
			public ParameterSetHelperClass(Order o)
			{
				order = o;
			}

			public bool Contains(OrderParameter parameter)
			{
				var set = order.ParameterSet;
				if(set == null || !set.Any())
					return false;
				return set.Contains(parameter);
			}
			public bool Add(OrderParameter parameter)
				=> Add(new[] { parameter });

			public bool Add(IEnumerable<OrderParameter> parameterSet)
			{
				if(parameterSet == null || !parameterSet.Any())
					return false;

				var set = order.ParameterSet;
				if(set != null && set.IsSupersetOf(parameterSet))
					return false;

				if(set == null)
					set = new OrderParameterSet();

				set.UnionWith(parameterSet);

				if(order.ParameterSet == null)
					order.ParameterSet = set;

				return true;
			}

			public bool Remove(OrderParameter parameter)
				=> Remove(new[] { parameter });
			public bool Remove(IEnumerable<OrderParameter> parameterSet)
			{
				if(parameterSet == null || !parameterSet.Any())
					return false;

				var set = order.ParameterSet;
				if(set == null || !set.Intersect(parameterSet).Any())
					return false;
				set.ExceptWith(parameterSet);

				if(!set.Any())
					order.ParameterSet = set;

				return true;
			}

			public bool Clear()
			{
				if(order.ParameterSet == null)
					return false;

				order.ParameterSet = null;

				return true;
			}
		}

		private OrderPointList pointList;
		[JsonProperty]
		public OrderPointList PointList
		{
			get { return pointList; }
			protected set { pointList = value; }
		}
		public class PointListHelperClass
		{
			Order order;
			public PointListHelperClass(Order o)
			{
				order = o;
			}

			public OrderPoint Get(OrderPoint point)
			{
				var list = order.PointList;
				return list?.Get(point);
			}
			public OrderPoint GetAt(int index)
			{
				var list = order.PointList;
				return list?[index];
			}

			public bool Add(OrderPoint point)
			{
				if(point == null)
					return false;

				var list = order.PointList;
				if(list == null)
				{
					list = new OrderPointList();
					order.PointList = list;
				}

				list.Add(point);

				return true;
			}

			public bool Add(IEnumerable<OrderPoint> pointList)
			{
				if(pointList == null)
					return false;
				foreach(var p in pointList)
					Add(p);
				return true;
			}

			public bool Remove(OrderPoint point)
			{
				if(point == null)
					return false;
				var list = order.PointList;
				return RemoveAt(list?.IndexOf(point) ?? -1);
			}

			public bool RemoveAt(int index)
			{
				var list = order.PointList;
				if(list == null || !list.Any())
					return false;

				if(list[index] == null)
					return false;

				list.RemoveAt(index);

				if(!list.Any())
					order.PointList = null;

				return true;
			}

			public bool Clear()
			{
				var list = order.PointList;
				if(list == null || !list.Any())
					return false;

				order.PointList = null;
				return true;
			}
		}
		private ParameterSetHelperClass parameterSetHelper;
		public ParameterSetHelperClass ParameterSetHelper
		{
			get
			{
				if(parameterSetHelper == null)
					parameterSetHelper = new ParameterSetHelperClass(this);
				return parameterSetHelper;
			}
		}
		private PointListHelperClass pointListHelper;
		public PointListHelperClass PointListHelper
		{
			get
			{
				if(pointListHelper == null)
					pointListHelper = new PointListHelperClass(this);
				return pointListHelper;
			}
		}
		public int PointCount
		{
			get
			{
				return pointList?.Count ?? 0;
			}
		}

		public bool IsRouteValid
		{
			get
			{
				var isValid = true;
				if(pointList != null)
				{
					int i = 0;
					foreach(var p in pointList)
						if(!p.IsValid && (i != 1 || !IsViaCity))
						{
							isValid = false;
							break;
						}
						else
							i++;
				}
				return isValid;
			}
		}
		public bool IsRouteEmpty
		{
			get
			{
				if(pointList != null)
					foreach(var p in pointList)
						if(p.IsValid)
							return false;
				return true;
			}
		}

		public bool IsEmpty
		{
			get
			{
				return
					string.IsNullOrEmpty(Id)
					&& ((CarType == null) || CarType.IsStandard)
					&& Datetime == null
					&& !(parameterSet?.Any() == true)
					&& IdleTime <= 0
					&& string.IsNullOrEmpty(Notes)
					&& IsRouteEmpty;
			}
		}

		public bool IsViaCity
		{
			get
			{
				return ParameterSetHelper.Contains(OrderParameter.ViaCity);
			}
			set
			{
				if(value)
					ParameterSetHelper.Add(OrderParameter.ViaCity);
				else
					ParameterSetHelper.Remove(OrderParameter.ViaCity);
			}
		}

		public void Clear()
		{
			Id = null;
			PointListHelper.Clear();
			PointListHelper.Add(new OrderPoint());
			PointListHelper.Add(new OrderPoint());
			ParameterSetHelper.Clear();
			CheckStandardCarType(null);
			Notes = null;
			Datetime = null;
			IdleTime = 0;
			CheckPaymentMethod(null);
		}

		public bool GetPointLocationTasks(out Task<IEnumerable<AsyncResult>> otherTask, int currentPointIndex, out Task<AsyncResult> currentTask)
		{
			otherTask = null;
			currentTask = null;

			if(PointList == null)
				return false;

			var i = -1;
			Task<AsyncResult> task;
			IList<Task<AsyncResult>> otherTaskList = null;
			foreach(var op in PointList)
			{
				i++;
				if(op.Location == null && (task = op.GetLocationAsync()) != null)
				{
					if(i == currentPointIndex)
						currentTask = task;
					else
						Utilities.AddListItem(ref otherTaskList, task);
				}
			}

			otherTask = otherTaskList == null ? null : Task.WhenAll(otherTaskList).ContinueWith(taskList => taskList.Result as IEnumerable<AsyncResult>);

			return true;
		}

		public string CarTypeText
			=> (CarType?.ToString()).CheckEmptyString("\t");
		public string DatetimeText
		{
			get
			{
				var dt = Datetime;
				if(!dt.HasValue)
					return ua.com.calvevia.online.Utilities.Context.Resources.GetString(Resource.String.asap);
				else
					return dt.Value.ToString("dd.MM HH:mm");
			}
		}
		public string ParametersText
		{
			get
			{
				var set = ParameterSet;
				return (set == null ? null : Utilities.StringJoin(", ", set.Select(t => OrderParameterHelper.GetDisplayName(t)))).CheckEmptyString(ua.com.calvevia.online.Utilities.Context.Resources.GetString(Resource.String.unknown));
			}
		}
	}

	#region OrderCarType
	[JsonObject(MemberSerialization.OptIn)]
	public class OrderCarType
	{
		public enum DefaultKey
		{
			Standard,
			Minivan,
			Universal,
			Minibus,
			Pickup,
			PassengerBus,
			CargoBus,
			Econom,
			Premium,
		}

		public static OrderCarType GetDefault(DefaultKey key)
			=> new OrderCarType() { Key = key };

		[JsonProperty, JsonConverter(typeof(StringEnumConverter))]
		public DefaultKey? Key { get; set; }

		private bool isStandard = false;
		public bool IsStandard
		{
			get
			{
				return IsStandardDefault || isStandard;
			}
			set
			{
				isStandard = value;
			}
		}
		public bool IsStandardDefault
		{
			get
			{
				return Key == DefaultKey.Standard;
			}
		}

		public static string TypeStringName = "default";
		protected virtual string TypeString
		{
			get
			{
				return TypeStringName;
			}
		}

		[JsonProperty(PropertyName = "type", Required = Required.AllowNull)]
		private string TypeJson { get { return TypeString; } set { } }

		public override string ToString()
		{
			if(!Key.HasValue)
				return base.ToString();
			switch (Key)
			{
				case DefaultKey.Minivan: return ua.com.calvevia.online.Utilities.Context.Resources.GetString(Resource.String.caroption_minivan);
				case DefaultKey.Universal: return ua.com.calvevia.online.Utilities.Context.Resources.GetString(Resource.String.caroption_universal);
				case DefaultKey.Minibus: return ua.com.calvevia.online.Utilities.Context.Resources.GetString(Resource.String.caroption_minibus);
				case DefaultKey.Pickup: return ua.com.calvevia.online.Utilities.Context.Resources.GetString(Resource.String.caroption_pickup);
				case DefaultKey.PassengerBus: return ua.com.calvevia.online.Utilities.Context.Resources.GetString(Resource.String.caroption_passengerbus);
				case DefaultKey.CargoBus: return ua.com.calvevia.online.Utilities.Context.Resources.GetString(Resource.String.caroption_cargobus);
				case DefaultKey.Econom: return ua.com.calvevia.online.Utilities.Context.Resources.GetString(Resource.String.caroption_econom);
				case DefaultKey.Standard: return ua.com.calvevia.online.Utilities.Context.Resources.GetString(Resource.String.caroption_standard);
				case DefaultKey.Premium: return ua.com.calvevia.online.Utilities.Context.Resources.GetString(Resource.String.caroption_premium);
				default: return "";
			}
		}

		public override int GetHashCode()
		{
			if(Key == null)
				return int.MinValue;
			return Enum.GetName(Key.GetType(), Key).GetHashCode();
		}
	}

	public class OrderCarTypeJsonConverter : JsonConverter
	{
		private static IDictionary<string, Type> registeredTypes;
		public static void Register(string typeName, Type type)
		{
			if(!typeof(OrderCarType).IsAssignableFrom(type))
				return;
			if(registeredTypes == null)
				registeredTypes = new Dictionary<string, Type>();
			registeredTypes[typeName] = type;
		}

		public override bool CanConvert(Type objectType)
		{
			return typeof(OrderCarType).IsAssignableFrom(objectType);
		}

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			switch (reader.TokenType)
			{
				case JsonToken.Null:
					return null;

				case JsonToken.StartObject:
					return ReadJson(JObject.Load(reader));

				default:
					throw new JsonReaderException("expected null or object token but received " + reader.TokenType);
			}
		}

		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			serializer.Serialize(writer, value);
		}

		private static OrderCarType ReadJson(JObject value)
		{
			if(!value.TryGetValue("type", StringComparison.OrdinalIgnoreCase, out var typeToken))
				throw new JsonReaderException("json must contain a \"type\" property");

			var typeName = typeToken.Value<string>();
			if(string.IsNullOrEmpty(typeName))
				throw new JsonReaderException("empty type");

			Type type = null;
			if(registeredTypes == null || !registeredTypes.TryGetValue(typeName, out type) || type == null)
				throw new NotSupportedException("unknown type");

			return value.ToObject(type) as OrderCarType;
		}
	}
	#endregion

	#region OrderParameter
	public static class OrderParameterHelper
	{
		public static string GetDisplayName(OrderParameter key)
		{
			switch (key)
			{
				case OrderParameter.Conditioner: return ua.com.calvevia.online.Utilities.Context.Resources.GetString(Resource.String.conditioner);
				case  OrderParameter.Baggage: return ua.com.calvevia.online.Utilities.Context.Resources.GetString(Resource.String.baggage);
				case  OrderParameter.Animal: return ua.com.calvevia.online.Utilities.Context.Resources.GetString(Resource.String.animal);
				case  OrderParameter.Check: return ua.com.calvevia.online.Utilities.Context.Resources.GetString(Resource.String.check);
				case  OrderParameter.Courier: return ua.com.calvevia.online.Utilities.Context.Resources.GetString(Resource.String.courier_costs);
				case  OrderParameter.Terminal: return ua.com.calvevia.online.Utilities.Context.Resources.GetString(Resource.String.terminal);
				default: return "";
			}
		}
	}

	public class OrderParameterSet : HashSet<OrderParameter>
	{
		public OrderParameterSet() : base() {}
		public OrderParameterSet(OrderParameterSet other) : base(other) {}
		public OrderParameterSet(IEnumerable<OrderParameter> other) : base(other) {}
	}
	#endregion

	#region OrderPoint
	[JsonObject(MemberSerialization.OptIn)]
	public class OrderPoint : Java.Lang.Object, Android.OS.IParcelable
	{
		static int idSequence = 0;

		public class PointCreator : Java.Lang.Object, IParcelableCreator
		{
			public Java.Lang.Object CreateFromParcel(Parcel source)
			{
				return JsonConvert.DeserializeObject<OrderPoint>(source.ReadString());
			}

			public Java.Lang.Object[] NewArray(int size)
			{
				return new OrderPoint[size];
			}
		}

		public OrderPoint() : this((OrderPoint)null) {}
		public OrderPoint(int id)
		{
			Id = id;
		}
		public OrderPoint(OrderPoint source)
		{
			if(source == null)
				Id = idSequence++;
			else
				Set(source);
		}
		public void Set(OrderPoint source)
		{
			if(source == null)
				return;

			Id = source.Id;
			Place = source.Place;
			BuildingPlace = source.BuildingPlace;
			Section = source.Section;
			LocationPrivate = source.LocationPrivate;
		}
		[JsonProperty]
		int Id { get; set; }

		[JsonProperty, JsonConverter(typeof(PlaceJsonConverter))]
		public Place Place { get; set; }

		[JsonProperty, JsonConverter(typeof(PlaceJsonConverter))]
		public Place BuildingPlace { get; set; }

		public Place DetailsPlace => BuildingPlace ?? Place;

		public bool IsStreet => Place != null && (Place.IsStreet || BuildingPlace != null);
		public bool IsBuilding => Place != null && (BuildingPlace != null || Place.IsBuilding);

		[JsonProperty]
		public string Section { get; set; }

		public override bool Equals(object other)
		{
			if(!(other is OrderPoint op))
				return base.Equals(other);
			return Id == op.Id;
		}
		public override bool Equals(Java.Lang.Object other)
		{
			if(!(other is OrderPoint op))
				return base.Equals(other);
			return Id == op.Id;
		}
		public override int GetHashCode()
		{
			return Id;
		}

		public bool IsValid => Place != null;

		public bool IsDetailsPlaceValid => DetailsPlace?.IsValid == true;

		public Position? Location
		{
			get
			{
				if(LocationPrivate != null)
					return LocationPrivate;
				var p = DetailsPlace;
				if(p?.Location != null)
					return p.Location;
				return null;
			}
			set => LocationPrivate = value;
		}
		[JsonProperty(PropertyName = "Location")]
		public Position? LocationPrivate { get; set; }

		private string GetPrimaryText(bool? isExplicit = null)
			=> DetailsPlace?.GetPrimaryText(isExplicit, BuildingPlace == null ? null : Place);
		private string GetSecondaryText(bool? isExplicit = null)
			=> DetailsPlace?.GetSecondaryText(isExplicit, BuildingPlace == null ? null : Place);

		public string GetText(bool isPrimary, bool isAddress, bool hasParent)
		{
			if(!IsValid)
				return null;
			return Geo.Utilities.AddressJoin
			(
				(!hasParent == isPrimary) ? GetPrimaryText(false) : null,
				((IsBuilding || !hasParent) == isPrimary) ? GetPrimaryText(true) : null,
				!isPrimary ? GetSecondaryText(isAddress ? null : (bool?)true) : null
			);
		}
		public string GetPrimaryText(bool hasParent)
			=> GetText(true, false, hasParent);
		public string GetSecondaryText(bool hasParent)
			=> GetText(false, false, hasParent);
		public string GetAddress(bool hasParent)
			=> GetText(false, true, hasParent);

		public Task<AsyncResult> GetLocationAsync(CancellationToken? token = null)
			=> DetailsPlace?.GetLocationAsync(BuildingPlace == null ? null : Place, token);

		public bool HasDetails => DetailsPlace?.HasDetails == true;

		public Task<AsyncResult> GetDetailsAsync(CancellationToken? token = null)
			=> DetailsPlace?.GetDetailsAsync(BuildingPlace == null ? null : Place, token);

		public bool Serialize(ref object serializeObject, bool isCreate)
		{
			var p = DetailsPlace;
			if(p == null)
				return false;
			var l = Location;
			if(p.Serialize(ref serializeObject, isCreate, BuildingPlace == null ? null : Place) || l != null)
			{
				if(l != null)
				{
					var json = serializeObject as Newtonsoft.Json.Linq.JObject;
					if(json == null && serializeObject != null)
						return false;
					Json.Utilities.FillObject(ref json, "longitude", l.Value.Longitude);
					Json.Utilities.FillObject(ref json, "latitude", l.Value.Latitude);
					serializeObject = json;
				}
				return true;
			}
			return false;
		}

		#region android
		public OrderPoint(Parcel p) : base()
		{
			if(p != null)
				JsonConvert.PopulateObject(p.ReadString(), this);
		}

		public int DescribeContents()
		{
			return 0;
		}
		public void WriteToParcel(Parcel dest, [GeneratedEnum] ParcelableWriteFlags flags)
		{
			dest.WriteString(JsonConvert.SerializeObject(this));
		}
		[Java.Interop.ExportField("CREATOR")]
		public static OrderPoint.PointCreator InitializeCreator()
		{
			return new OrderPoint.PointCreator();
		}
		#endregion
	}

	public class OrderPointList : List<OrderPoint>
	{
		public OrderPoint Get(OrderPoint point)
			=> this[(point == null) ? -1 : IndexOf(point)];

		new public OrderPoint this[int position]
		{
			get
			{
				if(position < 0 || Count <= position)
					return null;
				else
					return base[position];
			}
			set
			{
				if(position >= 0 && Count > position)
					base[position] = value;
			}
		}
	}
	#endregion
}
