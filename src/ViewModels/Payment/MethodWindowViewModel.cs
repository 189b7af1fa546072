/*
 * Abstract base for the payment method windows: it holds toolbar state, exposes subjects that
 * signal keyboard hiding, closing and errors, and owns the list of method items. The list is built
 * from the methods stored in App preferences, and adding a card or deleting one writes the current
 * models back there in list order. Subclasses override the virtual back-button, selection and
 * window-closed members.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Support.V4.App;
using CalveVia.Client.Models.Payment;
using Newtonsoft.Json;
using ReactiveUI;

namespace CalveVia.Client.ViewModels.Payment
{
    /// <summary>
    /// With opt-in serialization only members marked for Json are written; none declared here are.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public abstract class MethodWindowViewModel : BaseViewModel, IWindowViewModel
    {
        private string toolbarTitle;
        public string ToolbarTitle
        {
            get => toolbarTitle;
            set => this.RaiseAndSetIfChanged(ref toolbarTitle, value);
        }

        private string toolbarSubtitle;
        public string ToolbarSubtitle
        {
            get => toolbarSubtitle;
            set => this.RaiseAndSetIfChanged(ref toolbarSubtitle, value);
        }

        private Drawable toolbarLogo;
        private int? toolbarLogoResource;

        private bool doColorizeToolbarLogo = true;
        public bool DoColorizeToolbarLogo
        {
            get => doColorizeToolbarLogo;
            set => this.RaiseAndSetIfChanged(ref doColorizeToolbarLogo, value);
        }

        public Drawable ToolbarLogo
        {
            get => toolbarLogo;
            set => this.RaiseAndSetIfChanged(ref toolbarLogo, value);
        }

        public int? ToolbarLogoResource
        {
            get => toolbarLogoResource;
            set => this.RaiseAndSetIfChanged(ref toolbarLogoResource, value);
        }

        protected bool isToolbarBackButtonVisible;
        public bool IsToolbarBackButtonVisible
        {
            get => isToolbarBackButtonVisible;
            set => this.RaiseAndSetIfChanged(ref isToolbarBackButtonVisible, value);
        }

        public virtual bool UseBaseBackButtonProcessing => true;
        public virtual bool ProcessBackButtonPress() => false;

        protected readonly Subject<Unit> _hideKeyboard = new Subject<Unit>();
        public IObservable<Unit> HideKeyboard => _hideKeyboard.AsObservable();

        protected readonly Subject<bool> _close = new Subject<bool>();
        public IObservable<bool> Close => _close.AsObservable();

        protected readonly Subject<string> _showError = new Subject<string>();
        public IObservable<string> Error => _showError.AsObservable();

        private readonly MethodCollectionViewModel _itemCollection;
        public MethodCollectionViewModel ItemCollection => _itemCollection;

        /// <summary>
        /// By default nothing is selected: the getter returns null and assignments are ignored.
        /// </summary>
        public virtual MethodViewModel SelectedItem { get => null; set { } }

        public ReactiveCommand<Unit, Unit> ButtonAddCardClickedCommand { get; }

        public MethodWindowViewModel()
        {
            ButtonAddCardClickedCommand = ReactiveCommand.Create(onButtonAddCardClicked);

            var orderMethods = App.Current.Preferences.OrderPaymentMethodList;
            _itemCollection = new MethodCollectionViewModel(this, orderMethods);
        }

        /// <summary>
        /// Asks the payment API to add a card; with no API configured nothing happens. If no card
        /// comes back, the result's message, which may be null, goes to Error; otherwise the card
        /// is appended as a new item and the list is saved.
        /// </summary>
        async void onButtonAddCardClicked()
        {
            var paymentApi = App.Current.Configuration.OrderApi?.Payment;
            if (paymentApi == null)
                return;

            var addCardResult = await paymentApi.AddCard(null);
            var paymentMethod = addCardResult?.Card;
            if (paymentMethod == null)
            {
                _showError.OnNext(addCardResult?.Message);
                return;
            }

            _itemCollection.Add(_itemCollection.CreateViewModel(paymentMethod, -1));
            UpdateBindingItemCollection();
        }

        /// <summary>
        /// Replaces the stored list with a new collection of the current models in item order, so
        /// preferences match what the window shows.
        /// </summary>
        public void UpdateBindingItemCollection()
        {
            App.Current.Preferences.OrderPaymentMethodList = new ObservableCollection<Method>(_itemCollection.Select(item => item.Model));
        }

        /// <summary>
        /// Only card items are removed here; null items and other modes are ignored. If the removed
        /// card was the favourite, the flag first moves to the first cash item or, failing that,
        /// the first other card, whose model then gets IsDefault before the list is saved. Example:
        /// deleting the favourite card A from [cash, card A, card B] marks cash.
        /// </summary>
        public void OnItemDeleted(MethodViewModel viewModel)
        {
            var method = viewModel?.Model;
            if (method == null || method.Mode != MethodEnum.Card)
                return;

            if (viewModel.IsFavourite)
            {
                var methodToSave = _itemCollection.FirstOrDefault(item => item.Model.Mode == MethodEnum.Cash) ??
                    _itemCollection.FirstOrDefault(item => item != viewModel && item.Model.Mode == MethodEnum.Card);
                if (methodToSave != null)
                    methodToSave.IsFavourite = true;
            }

            _itemCollection.Remove(viewModel);
            UpdateBindingItemCollection();
        }

        public virtual bool IsLayoutFavouriteVisible => true;
        public virtual void OnWindowClosed() { }
    }
}
