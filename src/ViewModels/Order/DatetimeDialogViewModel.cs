/*
 * Backs a dialog that returns an optional DateTime as its result. It sets up the toolbar logo,
 * title and subtitle, and keeps the value passed in as a settable Model. Each of its two commands
 * pushes a (true, value) pair into the base class's _result and then asks the dialog to close.
 */
using System;
using ReactiveUI;

using CalveVia.Client.Models;
using CalveVia.Client.Models.Order;

namespace CalveVia.Client.ViewModels.Order
{
    public class DatetimeDialogViewModel : BaseDialogForResultViewModel<DateTime?>
    {
        public DateTime? Model { get; set; }

        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit>
            ButtonCurrentClickedCommand { get; }

        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit>
            ToolbarMenuConfirmClickedCommand { get; }

        public DatetimeDialogViewModel(DateTime? model)
        {
            ToolbarLogoResource = Resource.Drawable.ic_datetime;
            ToolbarTitle = App.Current.TranslateEngine.GetString("Order time");
            ToolbarSubtitle = App.Current.TranslateEngine.GetString(
                    "Select order time", "Order time");

            Model = model;

            ButtonCurrentClickedCommand = ReactiveCommand.Create(
                () => { onButtonCurrentClicked(); });
            ToolbarMenuConfirmClickedCommand = ReactiveCommand.Create(
                () => { onToolbarMenuConfirmClicked(); });
        }

        private void onButtonCurrentClicked()
        {
            // The current-time button reports null rather than Model.
            _result.OnNext((true, null));
            SendClose(doExit: false);
        }

        private void onToolbarMenuConfirmClicked()
        {
            // Sends whatever Model holds when the command runs, so edits made to Model after
            // construction are included.
            _result.OnNext((true, Model));
            SendClose(doExit: false);
        }
    }
}
