/*
 * Lets the user tick additional order parameters in a dialog and returns the ticked set. The
 * dialog works on its own copy of the incoming parameters. It builds one ParameterViewModel per
 * configured parameter. Each item reads its first check state from that copy and writes every
 * toggle back through SetItemChecked. Confirm emits (true, checked parameters) and closes the
 * dialog.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using CalveVia.Client.Models.Order;
using CalveVia.Client.Views;
using CalveVia.Client.Views.Order;
using Newtonsoft.Json;
using ReactiveUI;

namespace CalveVia.Client.ViewModels.Order
{
    [JsonObject(MemberSerialization.OptIn)]
    public class ParameterDialogViewModel : BaseDialogForResultViewModel<IEnumerable<Parameter>>
    {
        private readonly ReadOnlyObservableCollection<ParameterViewModel> _itemCollection;
        /// <summary>
        /// Working copy that the items toggle. It is built from a new list, so the caller's
        /// collection is not modified by this dialog.
        /// </summary>
        private ICollection<Parameter> _bindingCollection;

        public ReadOnlyObservableCollection<ParameterViewModel> ItemCollection => _itemCollection;

        public ReactiveCommand<Unit, Unit> ToolbarMenuConfirmClickedCommand { get; }

        public ParameterDialogViewModel(IEnumerable<Parameter> bindingCollection)
        {
            ToolbarLogoResource = Resource.Drawable.baseline_list_24pt;
            ToolbarTitle = App.Current.TranslateEngine.GetString("Additional services");
            ToolbarSubtitle = App.Current.TranslateEngine.GetString("Select additional services", "Additional services");

            // Must be set before the items are built, because each item calls IsItemChecked for
            // its starting state inside its own constructor.
            _bindingCollection = bindingCollection == null ? new Collection<Parameter>(): new Collection<Parameter>(bindingCollection.ToList());
            _itemCollection = new ReadOnlyObservableCollection<ParameterViewModel>(
                new ObservableCollection<ParameterViewModel>(App.Current.Configuration.OrderApi.AvailableParameters
                    .Select(item => new ParameterViewModel(item, this)))
            );

            ToolbarMenuConfirmClickedCommand = ReactiveCommand.Create(onToolbarMenuConfirmClicked);
        }

        public bool IsItemChecked(ParameterViewModel viewModel)
        {
            // Membership goes by the item's Parameter value, so an item counts as checked exactly
            // when its model is in the working copy.
            return _bindingCollection != null && viewModel != null && _bindingCollection.Contains(viewModel.Model);
        }

        /// <summary>
        /// Adds or removes only when the requested state differs from current membership, so
        /// repeated true calls never add a duplicate. Returns false only when there is no
        /// collection or no item.
        /// </summary>
        public bool SetItemChecked(ParameterViewModel viewModel, bool value)
        {
            if (_bindingCollection == null || viewModel == null)
            {
                return false;
            }

            if (_bindingCollection.Contains(viewModel.Model) != value)
            {
                if (value)
                {
                    _bindingCollection.Add(viewModel.Model);
                }
                else
                {
                    _bindingCollection.Remove(viewModel.Model);
                }
            }

            return true;
        }

        private void onToolbarMenuConfirmClicked()
        {
            // The Where/Select is deferred, so the checked set is read when the receiver
            // enumerates it, not at this moment.
            _result.OnNext((true, _itemCollection.Where(item => IsItemChecked(item)).Select(item => item.Model)));
            SendClose();
        }
    }

    /// <summary>
    /// One row of the dialog. When it has an owner, its IsChecked is kept in step with the owner's
    /// working copy.
    /// </summary>
    public class ParameterViewModel : ViewModelCollectionItem<Parameter>
    {
        private bool _isChecked;
        private readonly ObservableAsPropertyHelper<int> _imageResource;
        private readonly ObservableAsPropertyHelper<string> _text;
        private readonly ParameterDialogViewModel _owner;

        public bool IsChecked { 
            get => _isChecked; 
            set => this.RaiseAndSetIfChanged(ref _isChecked, value); 
        }

        public int ImageResource => _imageResource.Value;
        public string Text => _text.Value;

        public ParameterViewModel(Parameter model, ParameterDialogViewModel owner = null): base(model)
        {
            _owner = owner;
            var modelChanged = this.WhenAnyValue(x => x.Model);
            _text = modelChanged
                .Select(x => GetText(x))
                .ToProperty(this, x => x.Text);

            _imageResource = modelChanged
                .Select(x => GetImageResource(x))
                .ToProperty(this, x => x.ImageResource);

            // Fires once on subscription, so a new item starts with the owner's state; without an
            // owner it starts unchecked.
            modelChanged
                .Select(x => _owner != null && _owner.IsItemChecked(this))
                .Subscribe(x => IsChecked = x);
            
            // Also fires at once with the value just set. SetItemChecked then finds matching
            // membership and changes nothing, so only later toggles add or remove the model.
            this.WhenAnyValue(x => x.IsChecked)
                .Subscribe(x =>
                {
                    _owner?.SetItemChecked(this, x);
                });
        }

        /// <summary>
        /// Delegates to Equals, whose Parameter branch compares the given model with this item's
        /// Model.
        /// </summary>
        public override bool IsFor(Parameter model)
        {
            return this.Equals(model);
        }
        
        /// <summary>
        /// Two items are equal when they hold the same Parameter, and an item also equals the bare
        /// Parameter it wraps; any other object falls back to the base comparison.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is ParameterViewModel vm)
            {
                return this.Equals(vm.Model);
            } 

            if (obj is Parameter parameter)
            {
                return parameter.Equals(this.Model);
            }
            
            return base.Equals(obj);
        }
        
        /// <summary>
        /// Uses the Parameter's numeric value, which stays consistent with Equals comparing by
        /// Parameter.
        /// </summary>
        public override int GetHashCode()
        {
            return (int) Model;
        }
        
        /// <summary>
        /// Parameters without a case here, such as ViaCity, map to 0.
        /// </summary>
        public static int GetImageResource(Parameter key)
        {
            switch (key)
            {
                case Parameter.Conditioner:
                    return Resource.Drawable.air_conditioner_icon;
                case Parameter.Baggage:
                    return Resource.Drawable.inventory_icon;
                case Parameter.Animal:
                    return Resource.Drawable.paw_icon;
                case Parameter.Check:
                    return Resource.Drawable.action_check_icon;
                case Parameter.Courier:
                    return Resource.Drawable.mail_icon;
                case Parameter.Terminal:
                    return Resource.Drawable.credit_card_icon;
                default:
                    return default;
            }
        }

        /// <summary>
        /// Parameters not listed here give an empty string instead of a translated label.
        /// </summary>
        public static string GetText(Parameter key)
        {
            switch (key)
            {
                case Parameter.Conditioner:
                    return App.Current.TranslateEngine.GetString("Conditioner", "Order parameter");
                case Parameter.Baggage:
                    return App.Current.TranslateEngine.GetString("Baggage", "Order parameter");
                case Parameter.Animal:
                    return App.Current.TranslateEngine.GetString("Animal", "Order parameter");
                case Parameter.Check:
                    return App.Current.TranslateEngine.GetString("Check", "Order parameter");
                case Parameter.Courier:
                    return App.Current.TranslateEngine.GetString("Courier", "Order parameter");
                case Parameter.Terminal:
                    return App.Current.TranslateEngine.GetString("Terminal", "Order parameter");
                case Parameter.ViaCity:
                    return App.Current.TranslateEngine.GetString("Via city", "Order parameter");
                default:
                    return "";
            }
        }
    }
}
