/*
 * Turns one order list entry, held in Model, into the text, colour and visibility properties of a
 * list row. Every output property is an ObservableAsPropertyHelper fed by a pipeline that starts
 * from the Model observable, so replacing Model refreshes the whole row. FillOrderStatusProperties
 * works out the status text and colour once per model, and the result is split into two
 * properties. Some properties are built from other output properties rather than from Model, so
 * they update only after those properties change.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Linq;
using CalveVia.Client.Common;
using CalveVia.Client.Models.Order;
using CalveVia.Client.OrderApi;
using CalveVia.Client.ViewModels;
using CalveVia.Client.ViewModels.Payment;
using ReactiveUI;

namespace CalveVia.Client.ViewModels.Order.List
{
	public class OrderItemViewModel : ViewModelCollectionItem<ClientOrderListResultItem>, Common.IItemViewModel
	{
		public OrderItemViewModel(ClientOrderListResultItem model) : base(model)
		{
			// WhenAnyValue emits the current Model at once and again on each change, so every
			// pipeline below has a value as soon as the constructor ends.
			var orderItemObs = this.WhenAnyValue(x => x.Model);

			//StatusText
			var statusObs = orderItemObs.Select(x => (x, x?.StatusResult))
				.Select(x =>
				{
					string text;
					Common.Color color;
					FillOrderStatusProperties(x.x, x.StatusResult, out text, out color);
					return (text, color);
				});
			statusObs.Select(x => x.text).ToProperty(this, x => x.StatusText, out _statusText);
			statusObs.Select(x => x.color).ToProperty(this, x => x.StatusColorNullable, out _statusColorNullable);

			//DatetimeText
			orderItemObs.Select(x =>
			{
				// The scheduled Datetime takes priority and CreatedDatetime is the fallback; when
				// both are null, or the model is null, a dash is shown.
				var dateTimeNullable = x?.Datetime ?? x?.CreatedDatetime;
				if (!dateTimeNullable.HasValue)
					return "—";
				var dateTime = dateTimeNullable.Value;
				// Day.month.year with a 24-hour hour and minute.
				return dateTime.ToString("dd.MM.yyyy HH:mm");
			}).ToProperty(this, x => x.DatetimeText, out _datetimeText);

			//PointItemCollection
			orderItemObs.Select(x =>
			{
				var pointList = x?.PointList;
				// A null or empty point list yields a null collection; that null is what turns
				// IsTextRouteEmptyVisible on and IsPointListVisible off below.
				if (pointList == null || !pointList.Any())
				{
					return null;
				}

				return new ReadOnlyObservableCollection<PointViewModel>(new PointViewModelCollection(x, PointViewModelTypeEnum.OrderList));
			}).ToProperty(this, x => x.PointItemCollection, out _pointItemCollection);

			// A MethodViewModel is created even when the model or its Payment is null, and null is
			// passed straight to it.
			orderItemObs.Select(x => new MethodViewModel(x?.Payment)).ToProperty(this, x => x.PaymentMethod, out _paymentMethod);

			orderItemObs.Select(x =>
			{
				// Cost is shown only when a StatusResult exists and carries a Cost; otherwise a
				// dash is shown, and the decimal places come from the app configuration.
				if (x == null || !(x.StatusResult?.Cost).HasValue)
					return "—";
				return Utilities.DoubleToString(x.StatusResult.Cost.Value, App.Current.Configuration.Cost_DecimalPlaces);
			}).ToProperty(this, x => x.CostText, out _costText);
			// The currency does not depend on the order; Model emissions only trigger a read of
			// the configured value.
			orderItemObs.Select(x => App.Current.Configuration.Currency).ToProperty(this, x => x.CurrencyText, out _currencyText);

			// Car data is shown only while the status reports IsRun; otherwise it is null, and
			// IsLayoutBottomVisible then turns false.
			orderItemObs.Select(x => x?.StatusResult)
				.Select(x => x == null || !x.IsRun ? null : x.CarData)
				.ToProperty(this, x => x.CarText, out _carText);

			// StatusColorNullable is null only in the final "Active" branch of
			// FillOrderStatusProperties; in that case the icon is hidden and StatusColor falls
			// back to a fixed Color(255, 0, 0, 0).
			var statusColor = this.WhenAnyValue(x => x.StatusColorNullable);
			statusColor.Select(x => x != null).ToProperty(this, x => x.IsStatusIconVisible, out _isStatusIconVisible);
			statusColor.Select(x => x ?? new Common.Color(255, 0, 0, 0)).ToProperty(this, x => x.StatusColor, out _statusColor);

			this.WhenAnyValue(x => x.CarText)
				.Select(x => !string.IsNullOrEmpty(x))
				.ToProperty(this, x => x.IsLayoutBottomVisible, out _isLayoutBottomVisible);

			//PointList / TextRouteEmpty
			var isTextRouteEmptyObs = this.WhenAnyValue(x => x.PointItemCollection)
				.Select(x => x == null);
			isTextRouteEmptyObs.ToProperty(this, x => x.IsTextRouteEmptyVisible, out _isTextRouteEmptyVisible);
			isTextRouteEmptyObs.Select(x => !x).ToProperty(this, x => x.IsPointListVisible, out _isPointListVisible);
		}

		/// <summary>
		/// Checks are made in order: closed, then running, then whether the order has an Id, and
		/// finally "Active" with no colour. Example: IsClosed true, IsClosedDone false and
		/// ClosedStatus NoCar give the text "No car" with colour 0xff0000.
		/// </summary>
		public static void FillOrderStatusProperties(Models.Order.Order order, OrderStatusResult statusResult, out string text, out Common.Color color)
		{
			if (statusResult != null)
			{
				if (statusResult.IsClosed)
				{
					var closedStatusNullable = statusResult.ClosedStatus;
					if (statusResult.IsClosedDone)
					{
						color = Common.Color.FromRGB(0x00ff00);
						switch (closedStatusNullable.Value)
						{
			                case OrderStatus.DoneRehandling:
				                text = App.Current.TranslateEngine.GetString("Done (rehandling)", "Order status");
			                    break;
			                default:
				                text = App.Current.TranslateEngine.GetString("Done", "Order status");
			                    break;
						}
						return;
					}
					// Every closed order that is not done starts out red; the known failure
					// reasons keep that colour.
					color = Common.Color.FromRGB(0xff0000);
					if (closedStatusNullable.HasValue)
					{
						switch (closedStatusNullable.Value)
						{
							case OrderStatus.NoCar:
								text = App.Current.TranslateEngine.GetString("No car", "Order status");
								break;
							case OrderStatus.Calculation:
								text = App.Current.TranslateEngine.GetString("Calculation", "Order status");
								break;
							case OrderStatus.ClientRefuse:
								text = App.Current.TranslateEngine.GetString("Client refusal", "Order status");
								break;
							case OrderStatus.ClientRefuseCost:
								text = App.Current.TranslateEngine.GetString("Client refusal (cost)", "Order status");
								break;
							case OrderStatus.ClientRefuseTime:
								text = App.Current.TranslateEngine.GetString("Client refusal (time)", "Order status");
								break;
							case OrderStatus.DriverRefuse:
								text = App.Current.TranslateEngine.GetString("Driver refusal", "Order status");
								break;
							case OrderStatus.DispatcherFailure:
								text = App.Current.TranslateEngine.GetString("Dispatcher failure", "Order status");
								break;
							default:
								text = App.Current.TranslateEngine.GetString("Closed", "Order status");
								// An unlisted closed reason replaces the red with orange, the same
								// as a closed order with no reason.
								color = Common.Color.FromRGB(0xff9800);
								break;
						}
					}
					else
					{
						text = App.Current.TranslateEngine.GetString("Closed", "Order status");
						color = Common.Color.FromRGB(0xff9800);
					}
					return;
				}
				if (statusResult.IsRun)
				{
					text = App.Current.TranslateEngine.GetString("Car found", "Order status");
					color = Common.Color.FromRGB(0x078800);
					return;
				}
			}
			// This point is reached with no status result, or with one that is neither closed nor
			// running; a non-empty Id selects "Car search".
			if (!string.IsNullOrEmpty(order?.Id))
			{
				text = App.Current.TranslateEngine.GetString("Car search", null);
				color = Common.Color.FromRGB(0x15a00e);
				return;
			}
			text = App.Current.TranslateEngine.GetString("Active", "Order status");
			// A null colour tells the constructor to hide the status icon.
			color = null;
		}

		private readonly ObservableAsPropertyHelper<string> _statusText;
		public string StatusText => _statusText.Value;

		/// <summary>
		/// Private, because it only feeds StatusColor and IsStatusIconVisible.
		/// </summary>
		private readonly ObservableAsPropertyHelper<Common.Color>  _statusColorNullable;
		private Common.Color StatusColorNullable => _statusColorNullable.Value;

		private readonly ObservableAsPropertyHelper<Common.Color> _statusColor;
		public Common.Color StatusColor => _statusColor.Value;

		private readonly ObservableAsPropertyHelper<bool> _isStatusIconVisible;
		public bool IsStatusIconVisible => _isStatusIconVisible.Value;

		private readonly ObservableAsPropertyHelper<string> _datetimeText;
		public string DatetimeText => _datetimeText.Value;

		private readonly ObservableAsPropertyHelper<bool> _isTextRouteEmptyVisible;
		public bool IsTextRouteEmptyVisible => _isTextRouteEmptyVisible.Value;

		private readonly ObservableAsPropertyHelper<bool> _isPointListVisible;
		public bool IsPointListVisible => _isPointListVisible.Value;

		private readonly ObservableAsPropertyHelper<ReadOnlyObservableCollection<PointViewModel>> _pointItemCollection;
		public ReadOnlyObservableCollection<PointViewModel> PointItemCollection => _pointItemCollection.Value;

		private readonly ObservableAsPropertyHelper<MethodViewModel> _paymentMethod;
		public MethodViewModel PaymentMethod => _paymentMethod.Value;

		/// <summary>
		/// Always true, so the cost area stays visible and CostText shows a dash when there is no
		/// cost.
		/// </summary>
		public bool IsLayoutCostVisible => true;

		private readonly ObservableAsPropertyHelper<string> _costText;
		public string CostText => _costText.Value;

		private readonly ObservableAsPropertyHelper<string> _currencyText;
		public string CurrencyText => _currencyText.Value;

		private readonly ObservableAsPropertyHelper<bool> _isLayoutBottomVisible;
		public bool IsLayoutBottomVisible => _isLayoutBottomVisible.Value;

		private readonly ObservableAsPropertyHelper<string> _carText;
		public string CarText => _carText.Value;
	}
}
