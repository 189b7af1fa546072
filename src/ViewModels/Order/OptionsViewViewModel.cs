/*
 * Edits the options of the app's current order (time, car type, extra parameters, idle time) and
 * reports on close whether they changed. The constructor takes App.Current.Order once and derives
 * display properties from it through reactive pipelines. The commands open dialogs and write their
 * results straight back into that order. On first activation a hash of the options is stored.
 * Confirm, back and window-close all call setResult, which recomputes the hash and pushes
 * (changed, null) onto the base result stream.
 */
using System;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using CalveVia.Client.Models.Order;
using CalveVia.Client.Views;
using CalveVia.Client.Views.Order;
using Newtonsoft.Json;
using ReactiveUI;

namespace CalveVia.Client.ViewModels.Order
{
    [JsonObject(MemberSerialization.OptIn)]
    public partial class OptionsViewViewModel : BaseViewForResultViewModel<int?>, ISupportsActivation
    {
        #region Binding properties

        /// <summary>
        /// Assigned once from App.Current.Order in the constructor; every edit made on this screen
        /// goes through it.
        /// </summary>
        private CalveVia.Client.Models.Order.Order _model;
        private readonly ObservableAsPropertyHelper<string> _datetimeText;
        private readonly ObservableAsPropertyHelper<bool> _isLayoutCarTypeVisible;
        private readonly ParameterViewModelCollection _parameterItemCollection;
        private readonly ObservableAsPropertyHelper<bool> _isLayoutParameterContainerVisible;
        private readonly ObservableAsPropertyHelper<bool> _isLayoutParametersVisible;
        private readonly ObservableAsPropertyHelper<bool> _isTextParameterNotSelectedVisible;
        private string _idleTimeText;
        
        public ViewModelActivator Activator { get; protected set; }

        public string DatetimeText => _datetimeText.Value;

        public bool IsLayoutCarTypeVisible => _isLayoutCarTypeVisible.Value;

        public ParameterViewModelCollection ParameterItemCollection => _parameterItemCollection;

        public bool IsLayoutParameterContainerVisible => _isLayoutParameterContainerVisible.Value;

        public bool IsLayoutParametersVisible => _isLayoutParametersVisible.Value;

        public bool IsTextParameterNotSelectedVisible => _isTextParameterNotSelectedVisible.Value;

        public string Notes 
        { 
            get => _model?.Notes; 
            set => _model.Notes = value; 
        }
        
        public string IdleTimeText 
        { 
            get => _idleTimeText; 
            set => this.RaiseAndSetIfChanged(ref _idleTimeText, value);
        }

        /// <summary>
        /// Reads 0 when there is no order and ignores writes then; both the IdleTimeText pipeline
        /// and the up/down commands write through this property.
        /// </summary>
        public int IdleTime
        {
            get => _model == null ? 0 : _model.IdleTime;
            set
            {
                if (_model != null)
                {
                    _model.IdleTime = value;
                }
            }
        }
        
        #endregion

        #region Commands
        
        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> ButtonDatetimeClickedCommand { get; }

        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> ButtonCarTypeClickedCommand { get; }

        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> ButtonParametersClickedCommand { get; }

        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> ButtonIdleTimeDownClickedCommand { get; }

        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> ButtonIdleTimeUpClickedCommand { get; }

        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> ToolbarMenuConfirmClickedCommand { get; }
        
        #endregion

        public bool IsLayoutIdleTimeVisible { get => true; }

        public CarTypeViewModel CarType { get; set; } = new CarTypeViewModel(null);

        public OptionsViewViewModel()
        {
            _model = App.Current.Order;

            // Reformats the time label whenever the order's Datetime changes, so a null time shows
            // the translated "As soon as possible" text.
            _datetimeText = _model
                .WhenAnyValue(x => x.Datetime)
                .Select(x => GetDateTimeText(x))
                .ToProperty(this, x => x.DatetimeText)
                .DisposeWith(MainDisposable);

            // One CarType view model is reused, and only its Model is swapped on each change of
            // the order's car type.
            _model.WhenAnyValue(x => x.CarType)
                .Subscribe(x => CarType.Model = x)
                .DisposeWith(MainDisposable);

            // Observable.Return emits the configuration value once, so this visibility is fixed at
            // construction: the car type row shows only when at least one car type is configured.
            _isLayoutCarTypeVisible = Observable
                .Return(App.Current?.Configuration?.OrderApi?.AvailableCarTypes)
                .Select(list => list != null && list.Any())
                .ToProperty(this, x => x.IsLayoutCarTypeVisible)
                .DisposeWith(MainDisposable);

            var parameterSet = _model?.ParameterSet;
            _parameterItemCollection = new ParameterViewModelCollection(parameterSet);
            // The leading value gives the properties below a value before any collection change.
            // Each CollectionChanged then re-reads Any(), so the result reflects the collection at
            // that moment, not the event details.
            var isChanged = Observable
                .Return(false)
                .Merge(Observable
                    .FromEvent<System.Collections.Specialized.NotifyCollectionChangedEventHandler, 
                        System.Collections.Specialized.NotifyCollectionChangedEventArgs>(
                        handler => (sender, args) => handler(args),
                        handler => _parameterItemCollection.CollectionChanged += handler,
                        handler => _parameterItemCollection.CollectionChanged -= handler)
                    .Select(x => true))
                .Select(x => _parameterItemCollection.Any());

            _isLayoutParameterContainerVisible = isChanged.ToProperty(this, x => x.IsLayoutParameterContainerVisible);
            // Exact inverse of the container visibility: the "not selected" text shows only while
            // the parameter collection is empty.
            _isTextParameterNotSelectedVisible = isChanged.Select(x => !x).ToProperty(this, x => x.IsTextParameterNotSelectedVisible);

            // The same one-shot check as the car type row, made against the configured parameters.
            _isLayoutParametersVisible = Observable
                .Return(App.Current?.Configuration?.OrderApi?.AvailableParameters)
                .Select(list => list != null && list.Any())
                .ToProperty(this, x => x.IsLayoutParametersVisible)
                .DisposeWith(MainDisposable);

            // Idle time is mirrored both ways: the model value goes to the text here, and the text
            // goes back to IdleTime below.
            var idleTimeChanged = _model.WhenAnyValue(x => x.IdleTime);
            idleTimeChanged
                .Select(x => x.ToString())
                .BindTo(this, x => x.IdleTimeText)
                .DisposeWith(MainDisposable);

            // IdleTime only passes through to the model, so its change notification has to be
            // raised by hand when the model value changes.
            idleTimeChanged
                .Subscribe(x => this.RaisePropertyChanged(nameof(IdleTime)))
                .DisposeWith(MainDisposable);

            // Text that does not parse or is not positive becomes 0, e.g. "7" gives 7, while "-2",
            // "abc" or "" give 0.
            this.WhenAnyValue(x => x.IdleTimeText)
                .Select(x =>
                {
                    if (int.TryParse(x, out var newTime) && newTime > 0)
                    {
                        return newTime;
                    }

                    return 0;
                })
                .BindTo(this, x => x.IdleTime);

            this.Activator = new ViewModelActivator();
            
            // Activation can happen more than once; onStarted ignores every call after the first,
            // so the snapshot is taken only once.
            this.WhenActivated(d => {
                onStarted();
            });
            
            ToolbarLogoResource = Resource.Drawable.Icon_pencil_icon;
            ToolbarTitle = App.Current.TranslateEngine.GetString("Order options");
            ToolbarSubtitle = App.Current.TranslateEngine.GetString("Select order options", "Order options");
            IsToolbarBackButtonVisible = true;

            ButtonDatetimeClickedCommand = ReactiveCommand.Create(onButtonDatetimeClicked);

            ButtonCarTypeClickedCommand = ReactiveCommand.Create(onButtonCarTypeClicked);

            ButtonParametersClickedCommand = ReactiveCommand.Create(onButtonParametersClicked);

            ButtonIdleTimeDownClickedCommand = ReactiveCommand.Create(onButtonIdleTimeDownClicked);

            ButtonIdleTimeUpClickedCommand = ReactiveCommand.Create(onButtonIdleTimeUpClicked);

            ToolbarMenuConfirmClickedCommand = ReactiveCommand.Create(onToolbarMenuConfirmClicked);
        }

        /// <summary>
        /// Snapshot of the options taken at first activation. If the screen is never activated it
        /// stays null, and setResult then reports a change, because null never equals an int.
        /// </summary>
        private int? optionsHash;
        private bool wasStarted;
        
        private void onStarted()
        {
            if (wasStarted)
            {
                return;
            }

            wasStarted = true;
            
            optionsHash = calculateHash();
        }
        
        /// <summary>
        /// Folds the four options into one string and hashes it. For example, no time, no car type,
        /// no parameters and idle time 0 give datetime="0",car_type="-1",parameters="", idle_time
        /// ="0". A null parameter set and an empty one format the same, so switching between them
        /// does not count as a change.
        /// </summary>
        private int calculateHash()
        {
            return string.Format(
                    "datetime=\"{0}\",car_type=\"{1}\",parameters=\"{2}\", idle_time =\"{3}\"",
                    _model?.Datetime.HasValue == true ? _model.Datetime.Value.Ticks : 0,
                    _model?.CarType == null ? -1 : _model.CarType.GetHashCode(),
                    _model?.ParameterSet == null ? null : string.Join(",", _model.ParameterSet.ToArray()),
                    this.IdleTime
                )
                .GetHashCode();
        }

        /// <summary>
        /// Emits (true, null) when the current hash differs from the snapshot and (false, null)
        /// when it matches; the payload is null in both cases.
        /// </summary>
        private void setResult()
        {
            var hash = calculateHash();
            if (optionsHash == hash)
            {
                _result.OnNext((false, null));
            }
            else
            {
                _result.OnNext((true, null));
            }
        }

        public override bool UseBaseBackButtonProcessing => true;

        /// <summary>
        /// Pushes the result first, then returns false.
        /// </summary>
        public override bool ProcessBackButtonPress()
        {
            setResult();
            return false;
        }

        private async void onButtonDatetimeClicked()
        {
            // Captured before the dialog so the order is written only when the user confirmed a
            // different time. Nullable Equals treats null against null as equal.
            var oldDatetime = _model?.Datetime;
            var vm = new DatetimeDialogViewModel(oldDatetime);
            var view = new DatetimeDialog(vm);
            var result = await view.ShowForResult();
            if (result.Item1 && !oldDatetime.Equals(result.Item2))
            {
                _model.Datetime = result.Item2;
            }
        }

        private async void onButtonCarTypeClicked()
        {
            var availableCarTypes = App.Current?.Configuration?.OrderApi?.AvailableCarTypes;
            // With no list, an empty one or a single car type there is nothing to choose, so the
            // dialog is not opened.
            if (availableCarTypes == null || availableCarTypes.Count() <= 1)
            {
                return;
            }
            
            var oldCarType = _model?.CarType;
            var vm = new CarTypeDialogViewModel(oldCarType == null ? null : new CarTypeViewModel(oldCarType));
            var view = new CarTypeDialog(vm);
            var result = await view.ShowForResult();
            // Item1 false means the dialog was dismissed without confirming.
            if (!result.Item1)
            {
                return;
            }

            var newCarType = result.Item2;
            // A null choice or the same car type leaves the order untouched; otherwise the new
            // value is handed to the order's CheckStandardCarType.
            if (newCarType != null && !newCarType.Equals(oldCarType))
            {
                _model.CheckStandardCarType(newCarType);
            }
        }
        
        private void onButtonIdleTimeDownClicked()
        {
            // Floors at 0, e.g. 3 becomes 2 but 0 stays 0.
            IdleTime = IdleTime > 0 ? IdleTime - 1 : 0;
        }
        
        private void onButtonIdleTimeUpClicked()
        {
            IdleTime = IdleTime + 1;
        }

        private void onToolbarMenuConfirmClicked()
        {
            setResult();
            SendClose();
        }

        /// <summary>
        /// A set time shows day.month and 24-hour time with no year, e.g. 5 March 14:07 gives
        /// "05.03 14:07".
        /// </summary>
        public static string GetDateTimeText(DateTime? datetime)
        {
            if (datetime == null)
            {
                return App.Current.TranslateEngine.GetString("As soon as possible", "Order time");
            }
            
            return datetime.Value.ToString("dd.MM HH:mm");
        }
        
        /// <summary>
        /// Closing the window reports the result the same way a back press does.
        /// </summary>
        public override void OnWindowClosed()
        {
            base.OnWindowClosed();
            ProcessBackButtonPress();
        }

        private async void onButtonParametersClicked()
        {
            var vm = new ParameterDialogViewModel(_model?.ParameterSet);
            var view = new ParameterDialog(vm);
            var result = await view.ShowForResult();
            // A cancelled dialog or a null selection leaves the parameter set as it was.
            if (!result.Item1 || result.Item2 == null)
            {
                return;
            }

            var parameters = result.Item2.ToList();
            // Walks the configured parameters rather than the selection. Checked ones are added
            // only if missing, so none is added twice, and unchecked ones are removed. Parameters
            // outside the configured list are left as they are.
            foreach (var parameter in App.Current.Configuration.OrderApi.AvailableParameters)
            {
                var isChecked = parameters.Contains(parameter);
                if (isChecked && !_model.ParameterSet.Contains(parameter))
                {
                    _model.ParameterSet.Add(parameter);
                }
                else if (!isChecked)
                {
                    _model.ParameterSet.Remove(parameter);
                }
            }
        }
}
}
