/*
 * Navigation drawer layout that inflates its own contents and wires its buttons to a
 * DrawerViewModel. Setting ViewModel disposes the previous bindings first. Then, for each button
 * found by id, it binds visibility to a view-model flag and the click to a command. All bindings
 * share one CompositeDisposable, so the next assignment, including null, removes them.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Android.Content;
using Android.Util;
using Android.Views;
using Android.Widget;
using CalveVia.Client.ViewModels;
using ReactiveUI;

namespace ua.com.calvevia.online.ui
{
    public class Drawer : LinearLayout
    {
        private CompositeDisposable bindings;
        private DrawerViewModel viewModel;

        public Drawer(Context context) : base(context) { init(); }

        public Drawer(Context context, IAttributeSet attrs) : base(context, attrs) { init(); }

        /// <summary>
        /// Used when the runtime wraps an existing Java object, so it does not inflate the layout
        /// again.
        /// </summary>
        protected Drawer(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer) { }

        /// <summary>
        /// Inflates drawer_view and attaches it to this layout, so the buttons become children
        /// reachable through FindViewById.
        /// </summary>
        private void init() => LayoutInflater.From(Context).Inflate(CalveVia.Client.Resource.Layout.drawer_view, this, true);

        public DrawerViewModel ViewModel
        {
            get => viewModel;
            set
            {
                // Old subscriptions and click handlers are released before the field changes, so a
                // previous view model can no longer drive these buttons.
                bindings?.Dispose();
                bindings = new CompositeDisposable();
                viewModel = value;
                if (value == null)
                    return;
                bind(CalveVia.Client.Resource.Id.buttonNewOrder, x => x.IsButtonNewOrderVisible, value.ButtonNewOrderClickedCommand);
                bind(CalveVia.Client.Resource.Id.buttonCurrentOrders, x => x.IsButtonCurrentOrdersVisible, value.ButtonCurrentOrdersClickedCommand);
                bind(CalveVia.Client.Resource.Id.buttonOrderHistory, x => x.IsButtonOrderHistoryVisible, value.ButtonOrderHistoryClickedCommand);
                bind(CalveVia.Client.Resource.Id.buttonPaymentMethod, x => x.IsButtonPaymentMethodVisible, value.ButtonPaymentMethodClickedCommand);
                bind(CalveVia.Client.Resource.Id.buttonChangeAccount, x => x.IsButtonChangeAccountVisible, value.ButtonChangeAccountClickedCommand);
                bind(CalveVia.Client.Resource.Id.buttonLanguage, x => x.IsButtonLanguageVisible, value.ButtonLanguageClickedCommand);
                bind(CalveVia.Client.Resource.Id.buttonContacts, x => x.IsButtonContactsVisible, value.ButtonContactsClickedCommand);
                bind(CalveVia.Client.Resource.Id.buttonExit, x => x.IsButtonExitVisible, value.ButtonExitClickedCommand);
            }
        }

        private void bind(int id, Expression<Func<DrawerViewModel, bool>> isVisible, ReactiveCommand<Unit, Unit> command)
        {
            var button = FindViewById(id);
            // Buttons missing from the layout are skipped without binding.
            if (button == null)
                return;
            viewModel.WhenAnyValue(isVisible).Subscribe(x => button.SetViewVisible(x, true)).DisposeWith(bindings);
            // The handler is kept in a variable so the disposable detaches exactly this delegate;
            // subscribing is what executes the command.
            EventHandler onClick = (sender, e) => command.Execute().Subscribe();
            button.Click += onClick;
            Disposable.Create(() => button.Click -= onClick).DisposeWith(bindings);
        }
    }
}
