/*
 * Turns the payment method window into a pick-one dialog whose outcome is published on Result as a
 * (picked, method) pair. Choosing an item pushes (true, its model) and then signals close. Closing
 * the window pushes (false, null). A Subject does not replay values, so only subscriptions made
 * before a value is pushed receive it.
 */
using CalveVia.Client.Models.Payment;
using ReactiveUI;
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text;

namespace CalveVia.Client.ViewModels.Payment
{
    public class MethodDialogViewModel : MethodWindowViewModel, IDialogForResultViewModel<Models.Payment.Method>
    {
        public override MethodViewModel SelectedItem
        {
            get => _selectedItem;
            // The setter never stores value, so the getter keeps returning the item matched in the
            // constructor.
            set
            {
                _result.OnNext((true, value?.Model));
                _close.OnNext(false);
            }
        }
        protected readonly Subject<(bool, Method)> _result = new Subject<(bool, Method)>();

        MethodViewModel _selectedItem;

        public MethodDialogViewModel(MethodViewModel selectedItem) : base()
        {
            isToolbarBackButtonVisible = true;

            ToolbarLogoResource = Resource.Drawable.icon_edit_white;
            ToolbarTitle = App.Current.TranslateEngine.GetString("Payment method");
            ToolbarSubtitle = App.Current.TranslateEngine.GetString("Select order payment method", "Payment method");

            // Matching with Equals against the window's own items makes the highlighted entry an
            // instance from ItemCollection, or null if none matches.
            _selectedItem = selectedItem is null ? null : ItemCollection.FirstOrDefault(item => item.Equals(selectedItem));
        }

	    public override bool IsLayoutFavouriteVisible => 
            false;
	    
        public IObservable<(bool, Method)> Result => 
            _result.AsObservable();

        public override void OnWindowClosed()
        {
            base.OnWindowClosed();

            _result.OnNext((false, null)); //called when user is pressing back button in order to do nothing
        }
    }
}
