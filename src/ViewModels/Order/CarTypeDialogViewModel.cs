/*
 * Builds a pick-one dialog of car types. The list is wrapped once from the configured available
 * car types, and the constructor marks the entry equal to the passed-in selection. Setting
 * SelectedItem pushes a successful result carrying that item's model, then closes the dialog.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using CalveVia.Client.Models.Order;
using CalveVia.Client.Payment.AssetPayments;
using Newtonsoft.Json;

namespace CalveVia.Client.ViewModels.Order
{
    [JsonObject(MemberSerialization.OptIn)]
    public class CarTypeDialogViewModel : BaseDialogForResultViewModel<CarType>
    {
        private readonly ReadOnlyObservableCollection<CarTypeViewModel> _itemCollection =
            new ReadOnlyObservableCollection<CarTypeViewModel>(
                new ObservableCollection<CarTypeViewModel>(
                    App.Current.Configuration.OrderApi.AvailableCarTypes.Select(
                        item => new CarTypeViewModel(item)
                    )
                )
            );

        public ReadOnlyObservableCollection<CarTypeViewModel> ItemCollection =>
            _itemCollection;

        private CarTypeViewModel _selectedItem;
        public CarTypeViewModel SelectedItem
        {
            get => _selectedItem;
            set
            {
                // value?.Model gives a null model when the binding clears the selection, yet the
                // result is still flagged true.
                _result.OnNext((true, value?.Model));
                SendClose(false);
            }
        }

        public CarTypeDialogViewModel(CarTypeViewModel selectedItem) : base()
        {
            ToolbarLogoResource = Resource.Drawable.icon_triptype;
            ToolbarTitle = App.Current.TranslateEngine.GetString("Car type");
            ToolbarSubtitle = 
                App.Current.TranslateEngine.GetString(
                    "Select car type", 
                    "Car type"
                );
            // Equals maps the caller's instance onto the matching entry of this list, so a null
            // argument or no match leaves nothing selected.
            _selectedItem = selectedItem != null ? _itemCollection.FirstOrDefault(item => item.Equals(selectedItem)) : null;
        }

    }
}
