/*
 * Holds one order as a ReactiveUI object that Json.NET reads and writes through its opted-in
 * members, and keeps derived flags in step with the order's data. The constructor turns the
 * CollectionChanged events of the parameter set and the point list into observables. It binds
 * them, on the immediate scheduler, to read-only properties such as PointCount, IsRouteValid,
 * IsRouteEmpty, IsViaCity and IsEmpty, so each flag is current as soon as a change returns. The
 * check methods bring the payment method and car type in line with app preferences and
 * configuration, and report whether they had to change the value. Clear resets the order through
 * those same checks, and GetPointLocationTasks starts location lookups for points that lack a
 * valid location.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading.Tasks;
using CalveVia.Client.Common;
using CalveVia.Client.Models.Payment;
using Newtonsoft.Json;
using ReactiveUI;

namespace CalveVia.Client.Models.Order
{
    /// <summary>
    /// Only members marked with JsonProperty are read or written, so the derived flags below never
    /// appear in JSON.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class Order: ReactiveObject
    {
        #region Construction

        /// <summary>
        /// With the immediate scheduler, ToProperty pushes each new value synchronously, so a flag
        /// read right after a collection edit already reflects that edit.
        /// </summary>
        private static IScheduler DefaultScheduler = Scheduler.Immediate;

        public Order()
        {
            // Observable.Return(false) gives one value at subscription, so dependants get a first
            // result before any parameter is changed; every later CollectionChanged maps to true.
            // The field initializer has already created parameterSet, so the event subscription
            // has a collection to attach to.
            var parameterChanged = Observable.Merge(
                Observable.Return(false),
                Observable
                    .FromEvent<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>
                    (
                        handler => (sender, args) => handler(args),
                        handler => parameterSet.CollectionChanged += handler,
                        handler => parameterSet.CollectionChanged -= handler
                    )
                    .Select(x => true)
            );

            // Recomputed from the collection itself on each change rather than from the event
            // arguments, so adds, removes and Clear are all covered.
            parameterChanged
                .Select
                (
                    x => parameterSet != null
                    &&
                    parameterSet.Contains(Parameter.ViaCity)
                )
                .ToProperty(this, x => x.hasViaCityParameter, out _hasViaCityParameter, scheduler: DefaultScheduler);

            // IsViaCity is a plain getter over the helper, so its change notification has to be
            // raised by hand whenever the helper's value changes.
            this
                .WhenAnyValue(x => x.hasViaCityParameter)
                .Subscribe(x => this.RaisePropertyChanged(nameof(IsViaCity)));

            // Unlike parameterChanged this stream has no starting value, so the three flags below
            // only recompute after the first change to the point list. The subscription captures
            // the pointList instance, and that field is never reassigned here.
            var pointListChanged = Observable
                .FromEvent<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>
                (
                    handler => (sender, args) => handler(args),
                    handler => pointList.CollectionChanged += handler,
                    handler => pointList.CollectionChanged -= handler
                );

            // True when no point reports IsValid; the initial true covers a new order before any
            // point is added.
            pointListChanged
                .Select
                (
                    x => pointList == null
                    || 
                    !pointList.Any(point => point.IsValid)
                )
                .ToProperty(this, x => x.IsRouteEmpty, out _isRouteEmpty, initialValue: true, scheduler: DefaultScheduler);

            pointListChanged
                .Select(x => pointList == null ? 0 : pointList.Count)
                .ToProperty(this, x => x.PointCount, out _pointCount, scheduler: DefaultScheduler);

            // True only if every point is non-null and valid: for [valid, invalid, valid],
            // SkipWhile leaves [invalid, valid], Any is true and the flag is false. An empty list
            // also gives true.
            pointListChanged
                .Select
                (
                    x => pointList == null
                         ||
                         !pointList.SkipWhile(point => point != null && point.IsValid).Any()
                )
                .ToProperty(this, x => x.IsRouteValid, out _isRouteValid, scheduler: DefaultScheduler);

            // WhenAnyValue emits current values at once and parameterChanged starts with false, so
            // the combination fires during construction. This requires _isRouteEmpty to be
            // assigned above first. Payment and CreatedDatetime do not affect IsEmpty, and the
            // parameter check reads the collection directly.
            Observable.CombineLatest(
                    this.WhenAnyValue(x => x.Id),
                    this.WhenAnyValue(x => x.CarType),
                    this.WhenAnyValue(x => x.Datetime),
                    parameterChanged,
                    this.WhenAnyValue(x => x.IdleTime),
                    this.WhenAnyValue(x => x.Notes),
                    this.WhenAnyValue(x => x.IsRouteEmpty),
                    (
                        id,
                        carType,
                        datetime,
                        parameterSetCollectionChangedArgs,
                        idleTime,
                        notes,
                        isRouteEmpty
                    ) => 
                        (
                            String.IsNullOrEmpty(id)
                            && (carType == null || carType.IsStandard) 
                            && !datetime.HasValue
                            && !parameterSet.Any() 
                            && idleTime <= 0
                            && String.IsNullOrEmpty(notes)
                            && isRouteEmpty
                        )
                )
                .ToProperty(this, x => x.IsEmpty, out _isEmpty, initialValue: true, scheduler: DefaultScheduler);
        }

        #endregion

        #region Api data

        private string _id;
        [JsonProperty]
        public string Id
        {
            get => _id;
            set => this.RaiseAndSetIfChanged(ref _id, value);
        }

        private Payment.Method _payment;
        [JsonProperty]
        [JsonConverter(typeof(Payment.MethodJsonConverter))]
        public Payment.Method Payment
        {
            get => _payment;
            set => this.RaiseAndSetIfChanged(ref _payment, value);
        }

        /// <returns>
        /// false, if <paramref name="paymentMethod"/> was corrected
        /// true, otherwise
        /// </returns>
        public bool CheckPaymentMethod(Payment.Method paymentMethod)
        {
            var noCorrections = true;
            var paymentMethodList = App.Current?.Preferences?.OrderPaymentMethodList;

            // When the order API configures no payment and preferences offer neither cash nor
            // card, the payment is cleared and false returned, even if it was already null.
            if (App.Current.Configuration.OrderApi?.Payment == null
                &&
                (
                    paymentMethodList == null
                    ||
                    !paymentMethodList.Any(x => x.Mode == MethodEnum.Cash || x.Mode == MethodEnum.Card)
                ) 
            )
            {
                paymentMethod = null;
                noCorrections = false;
            }
            else if (
                paymentMethod == null
                ||
                (paymentMethodList != null && !paymentMethodList.Contains(paymentMethod))
            )
            {
                // Takes the preferred default, otherwise the first cash method. For example, with
                // preferences [card, cash], neither marked default, and a null argument, cash is
                // chosen. With no preference list both lookups give null.
                paymentMethod = paymentMethodList?.FirstOrDefault(pm => pm.IsDefault)
                            ?? paymentMethodList?.FirstOrDefault(pm => pm.Mode == MethodEnum.Cash);
                noCorrections = false;
            }

            // Payment is assigned in every branch, so calling this also writes the checked value
            // back to the order.
            Payment = paymentMethod;
            return noCorrections;
        }

        /// <inheritdoc cref="CheckPaymentMethod(CalveVia.Client.Models.Payment.Method)"/>
        public bool CheckPaymentMethod() => CheckPaymentMethod(Payment);

        /// <summary>
        /// Has no getter, so it only takes effect when JSON is read: an enum key under the name
        /// "CarType" is turned into the matching default car type. A non-null key and a
        /// "CarTypeObject" value both set CarType, and whichever is set later wins.
        /// </summary>
        [JsonProperty(PropertyName = nameof(CarType))]
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        private CarType.DefaultKey? CarTypeKey
        {
            set { if (value != null) CarType = CarType.GetDefault(value.Value); }
        }

        private CarType _carType;
        [JsonProperty(PropertyName = "CarTypeObject")]
        [JsonConverter(typeof(CarTypeJsonConverter))]
        public CarType CarType
        {
            get => _carType;
            set => this.RaiseAndSetIfChanged(ref _carType, value);
        }

        /// <summary>
        /// Replaces a null or standard car type with the standard type from the order API
        /// configuration and returns false. Any other type is stored as given and true is returned.
        /// If no standard type is configured, the argument is stored as it is, even when it is
        /// null.
        /// </summary>
        public bool CheckStandardCarType(CarType carType)
        {
            var standardCarType = App.Current.Configuration.OrderApi
                ?.AvailableCarTypes
                ?.Where(ct => ct.IsStandard)
                .FirstOrDefault();

            // A type whose hash code equals the configured standard's counts as standard too, so
            // the configured instance takes its place.
            if (standardCarType != null && (carType == null || carType.IsStandard || carType.GetHashCode() == standardCarType.GetHashCode()))
            {
                CarType = standardCarType;
                return false;
            }

            CarType = carType;
            return true;
        }

        public bool CheckStandardCarType() => CheckStandardCarType(CarType);

        private string _notes;
        [JsonProperty]
        public string Notes
        {
            get => _notes;
            set => this.RaiseAndSetIfChanged(ref _notes, value);
        }

        private DateTime? _createdDatetime;
        [JsonProperty]
        public DateTime? CreatedDatetime
        {
            get => _createdDatetime;
            set => this.RaiseAndSetIfChanged(ref _createdDatetime, value);
        }

        private DateTime? _datetime;
        [JsonProperty]
        public DateTime? Datetime
        {
            get => _datetime;
            set => this.RaiseAndSetIfChanged(ref _datetime, value);
        }

        private int _idleTime;
        [JsonProperty]
        public int IdleTime
        {
            get => _idleTime;
            set => this.RaiseAndSetIfChanged(ref _idleTime, value);
        }

        /// <summary>
        /// Exposed without a setter, so JSON reading has to fill this existing instance; items are
        /// written as enum names. The constructor's subscriptions depend on this instance staying
        /// the same.
        /// </summary>
        private ObservableCollection<Parameter> parameterSet = new ObservableCollection<Parameter>();
        [JsonProperty(ItemConverterType = typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public ObservableCollection<Parameter> ParameterSet => parameterSet;

        private ObservableCollection<Point> pointList = new ObservableCollection<Point>();
        [JsonProperty]
        public ObservableCollection<Point> PointList 
        { 
            get => pointList;
            // Copies into the existing collection instead of replacing the field, so the
            // constructor's CollectionChanged subscription keeps working.
            protected set => pointList.AssignCollection(value);
        }

        private readonly ObservableAsPropertyHelper<int> _pointCount;
        public int PointCount => _pointCount.Value;

        private readonly ObservableAsPropertyHelper<bool> _isRouteValid;
        public bool IsRouteValid => _isRouteValid.Value;

        private readonly ObservableAsPropertyHelper<bool> _isRouteEmpty;
        public bool IsRouteEmpty => _isRouteEmpty.Value;

        private readonly ObservableAsPropertyHelper<bool> _isEmpty;
        public bool IsEmpty => _isEmpty.Value;

        private readonly ObservableAsPropertyHelper<bool> _hasViaCityParameter;
        private bool hasViaCityParameter => _hasViaCityParameter.Value;
        public bool IsViaCity
        {
            get => hasViaCityParameter; 
            set
            {
                if (IsViaCity == value) return; //in case of recursion on the order data load (JToken.ToObject(Type))
                // The add or remove raises CollectionChanged, which synchronously updates
                // hasViaCityParameter and then raises IsViaCity's change notification.
                if (value) 
                    parameterSet.Add(Parameter.ViaCity);
                else
                    parameterSet.Remove(Parameter.ViaCity);
            }
        }

        /// <summary>
        /// Resets the order to a blank one with two empty points. CreatedDatetime and the payment
        /// preference lookup are not cleared; car type and payment are set back to the standard
        /// values through their check methods.
        /// </summary>
        public void Clear()
        {
            Id = null;
            PointList = new ObservableCollection<Point>(Enumerable.Range(0, 2).Select(x => new Point()));
            parameterSet.Clear();
            CheckStandardCarType(null);
            Notes = null;
            Datetime = null;
            IdleTime = 0;
            CheckPaymentMethod(null);
        }

        /// <summary>
        /// Returns tasks to location resolution.
        /// Production and disposing of origin tasks to have a well-timed control is recommended.
        /// </summary>
        /// <param name="currentPointIndex">
        /// Index specifying processing of the point separately from the override set
        /// </param>
        public bool GetPointLocationTasks(
            out Task<IEnumerable<AsyncResult>> otherTask, 
            int currentPointIndex, 
            out Task<AsyncResult> currentTask
        )
        {
            // Both outputs start as null so that a point with no lookup task leaves its slot
            // empty.
            otherTask = null;
            currentTask = null;
            if (PointList == null) return false;

            IList<Task<AsyncResult>> pointTaskList = null;
            int pointIndex = -1;
            foreach (var point in PointList)
            {
                // The index is incremented before the skip test, so pointIndex always matches the
                // point's position in the list.
                ++pointIndex;
                ILocationPosition pointLocation;
                if ((pointLocation = point.Location) != null && pointLocation.IsValid)
                    continue;

                // Points with a valid location are skipped above; for the rest, a null task is
                // ignored. For example, with three points and currentPointIndex 1, where point 0
                // is valid, point 1's task becomes currentTask and point 2's task goes into
                // otherTask. Passing -1 sends every task to otherTask.
                if (point.GetLocationAsync() is var locationTask && locationTask != null)
                {
                    if (pointIndex == currentPointIndex)
                        currentTask = locationTask;
                    else
                        Utilities.AddListItem(ref pointTaskList, locationTask, false);
                }
            }

            // pointTaskList stays null when no other point needed a lookup, and otherTask is then
            // null. If any lookup faults, reading Result in the continuation throws, so otherTask
            // ends faulted too.
            otherTask = pointTaskList == null
                ? null
                : Task.WhenAll(pointTaskList).ContinueWith(taskList => (IEnumerable<AsyncResult>)taskList.Result);

            // True even when no task was started; only a null PointList gives false.
            return true;
        }

        #endregion
    }
}
