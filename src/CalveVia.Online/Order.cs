/*
 * Models a taxi order that Newtonsoft.Json reads and writes, plus lists that hold its route points
 * and its extra parameters. Edits to parameters and points go through two lazily created helper
 * objects bound to the order. These helpers keep a rule: an empty parameter set and an empty point
 * list are stored as null. CheckStandardCarType and CheckPaymentMethod check the car type and
 * payment against what App.Current.OrderApi offers, and the copy constructor and Clear both run
 * them. Read-only properties report on the order's state, its display text and its location
 * lookups.
 */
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

		/// <summary>
		/// Copies into a fresh set and a fresh list through the helpers, so later adds or removes
		/// don't touch the source's collections; the point objects themselves are shared.
		/// </summary>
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

		/// <summary>
		/// Returns true only when the given method is kept. With no Payment in OrderApi, Payment
		/// becomes null. A null method, or one missing from a non-null list, is replaced by the
		/// default entry or else the first cash entry. When the list itself is null, a non-null
		/// method is kept, because a null Contains result is not equal to false.
		/// </summary>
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



		/// <summary>
		/// Write-only JSON input: a "CarType" enum key is mapped to a default car type, and null is
		/// ignored. "CarTypeObject" also sets CarType, so whichever of the two is read later wins.
		/// </summary>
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

		/// <summary>
		/// Returns false when CarType is set to the API's standard instance, which happens for
		/// null, for a car type marked standard, or for one with the same hash code. Otherwise the
		/// argument is kept as given, even null when no standard type exists, and the method
		/// returns true.
		/// </summary>
		public bool CheckStandardCarType(OrderCarType carType)
		{
			var standardCarType = App.Current.OrderApi?.AvailableCarTypes?.Where(ct => ct.IsStandard)?.FirstOrDefault();

			if(standardCarType != null && (carType == null || carType.IsStandard || carType.GetHashCode() == standardCarType.GetHashCode()))
			{
				CarType = standardCarType;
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
			// Normalizes an empty set to null, so null always means there are no parameters.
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

			/// <summary>
			/// Returns false when nothing would change. The set is assigned back only when it was
			/// just created; an existing set is changed in place.
			/// </summary>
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

				// Assigning the now-empty set makes the setter store null.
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

			/// <summary>
			/// Absent or null points give null, because OrderPointList's indexer returns null for
			/// -1.
			/// </summary>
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

			/// <summary>
			/// Returns true for any non-null sequence, even if every entry was a skipped null.
			/// </summary>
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
				// An absent point gives index -1, which the OrderPointList indexer maps to null,
				// so RemoveAt returns false.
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

				// Removing the last point leaves PointList null, just as Clear does.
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
				// Every point must be valid, except that the point at index 1 may be invalid when
				// via-city is set. For example, [valid, invalid, valid] passes with ViaCity and
				// fails without it. A null list counts as valid.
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

		/// <summary>
		/// The list is cleared before the two blank points are added, because Add appends.
		/// </summary>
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

		/// <summary>
		/// Returns false only when there is no point list. Each point with no Location whose
		/// GetLocationAsync returns a task contributes that task. The task at currentPointIndex
		/// goes to currentTask and all others go to otherTask.
		/// </summary>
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

			// otherTaskList stays null when no other point needs a lookup. Because Result
			// rethrows, a fault in any lookup also faults otherTask.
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
				// A null Datetime reads as the localized "asap" text; a set value such as 5 March
				// 14:07 gives "05.03 14:07".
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
				// A null set passes null on to CheckEmptyString along with the localized "unknown"
				// text.
				return (set == null ? null : Utilities.StringJoin(", ", set.Select(t => OrderParameterHelper.GetDisplayName(t)))).CheckEmptyString(ua.com.calvevia.online.Utilities.Context.Resources.GetString(Resource.String.unknown));
			}
		}
	}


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
				// Any value not listed, such as ViaCity, gives an empty string.
				default: return "";
			}
		}
	}

	/// <summary>
	/// Being a HashSet, it collapses duplicate parameters.
	/// </summary>
	public class OrderParameterSet : HashSet<OrderParameter>
	{
		public OrderParameterSet() : base() {}
		public OrderParameterSet(OrderParameterSet other) : base(other) {}
		public OrderParameterSet(IEnumerable<OrderParameter> other) : base(other) {}
	}
	#endregion


	#region OrderPointList
	public class OrderPointList : List<OrderPoint>
	{
		public OrderPoint Get(OrderPoint point)
			=> this[(point == null) ? -1 : IndexOf(point)];

		/// <summary>
		/// Hides List's indexer, and only applies when the static type is OrderPointList. An
		/// out-of-range get returns null instead of throwing, and an out-of-range set is ignored.
		/// </summary>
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
