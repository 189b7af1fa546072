/*
 * Backs the navigation drawer. Each menu entry has a visibility flag raised through ReactiveUI and
 * a ReactiveCommand that runs a private handler. Most handlers first ask the parent view model to
 * close the drawer, then navigate through the parent cast to BaseViewViewModel, or open a view or
 * dialog for a result. When the parent is not a BaseViewViewModel, those navigations do nothing.
 * The language handler stores the new code, restarts the current activity with its serialized view
 * model in the intent, and then exits or finishes the old activity.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Support.V7.App;
using CalveVia.Client.Models.Payment;
using CalveVia.Client.ViewModels;
using CalveVia.Client.ViewModels.Order.List;
using CalveVia.Client.ViewModels.Payment;
using CalveVia.Client.Views;
using CalveVia.Client.Views.Order.List;
using CalveVia.Client.Views.Payment;
using Newtonsoft.Json;
using ReactiveUI;
using ua.com.calvevia.online;
using ua.com.calvevia.online.ui;
using Contact = CalveVia.Client.Models.Contact;

namespace CalveVia.Client.ViewModels
{
    public class DrawerViewModel : ReactiveObject
    {
        private bool isButtonNewOrderVisible;

        public bool IsButtonNewOrderVisible
        {
            get
            {
                return isButtonNewOrderVisible;
            }

            set
            {
                this.RaiseAndSetIfChanged(ref isButtonNewOrderVisible, value);
            }
        }

        public ReactiveCommand<Unit, Unit> ButtonNewOrderClickedCommand
        {
            get;
        }

        private bool isButtonCurrentOrdersVisible;

        public bool IsButtonCurrentOrdersVisible
        {
            get
            {
                return isButtonCurrentOrdersVisible;
            }

            set
            {
                this.RaiseAndSetIfChanged(ref isButtonCurrentOrdersVisible, value);
            }
        }

        public ReactiveCommand<Unit, Unit> ButtonCurrentOrdersClickedCommand
        {
            get;
        }

        private bool isButtonOrderHistoryVisible;

        public bool IsButtonOrderHistoryVisible
        {
            get
            {
                return isButtonOrderHistoryVisible;
            }

            set
            {
                this.RaiseAndSetIfChanged(ref isButtonOrderHistoryVisible, value);
            }
        }

        public ReactiveCommand<Unit, Unit> ButtonOrderHistoryClickedCommand
        {
            get;
        }

        private bool isButtonPaymentMethodVisible;

        public bool IsButtonPaymentMethodVisible
        {
            get
            {
                return isButtonPaymentMethodVisible;
            }

            set
            {
                // The requested value is filtered. It stays true only when the order API has a
                // payment section or the stored payment methods include Cash or Card. For example,
                // setting true with no Payment and only other modes stored keeps false. Setting
                // false always stores false.
                var methodList = App.Current.Preferences.OrderPaymentMethodList;
                // When value is false, the && short-circuits and the configuration and method list
                // are not examined.
                value = value && ((App.Current.Configuration.OrderApi?.Payment != null) || ((methodList != null) && methodList.Any(x => {
                    switch (x.Mode)
                    {
                        case MethodEnum.Cash:
                        case MethodEnum.Card:
                            return true;
                    }
                    return false;
                })));

                this.RaiseAndSetIfChanged(ref isButtonPaymentMethodVisible, value);
            }
        }

        public ReactiveCommand<Unit, Unit> ButtonPaymentMethodClickedCommand
        {
            get;
        }

        private bool isButtonChangeAccountVisible;

        public bool IsButtonChangeAccountVisible
        {
            get
            {
                return isButtonChangeAccountVisible;
            }

            set
            {
                this.RaiseAndSetIfChanged(ref isButtonChangeAccountVisible, value);
            }
        }

        public ReactiveCommand<Unit, Unit> ButtonChangeAccountClickedCommand
        {
            get;
        }

        private bool isButtonLanguageVisible;

        public bool IsButtonLanguageVisible
        {
            get
            {
                return isButtonLanguageVisible;
            }

            set
            {
                this.RaiseAndSetIfChanged(ref isButtonLanguageVisible, value);
            }
        }

        public ReactiveCommand<Unit, Unit> ButtonLanguageClickedCommand
        {
            get;
        }

        private bool isButtonContactsVisible;

        public bool IsButtonContactsVisible
        {
            get
            {
                return isButtonContactsVisible;
            }

            set
            {
                this.RaiseAndSetIfChanged(ref isButtonContactsVisible, value);
            }
        }

        public ReactiveCommand<Unit, Unit> ButtonContactsClickedCommand
        {
            get;
        }

        private bool isButtonExitVisible;

        public bool IsButtonExitVisible
        {
            get
            {
                return isButtonExitVisible;
            }

            set
            {
                this.RaiseAndSetIfChanged(ref isButtonExitVisible, value);
            }
        }

        public ReactiveCommand<Unit, Unit> ButtonExitClickedCommand
        {
            get;
        }

        /// <summary>
        /// Used to close the drawer, to navigate and to find the hosting activity.
        /// </summary>
        private IDraweredViewViewModel ParentViewModel { get; set; }

        public DrawerViewModel(IDraweredViewViewModel parentViewModel)
        {
            ParentViewModel = parentViewModel;

            // The fields are assigned directly, so no notifications fire during construction. This
            // also bypasses the payment filter in IsButtonPaymentMethodVisible, so that button
            // starts visible until its setter is called.
            isButtonNewOrderVisible = true;
            isButtonCurrentOrdersVisible = true;
            isButtonOrderHistoryVisible = true;
            isButtonPaymentMethodVisible = true;
            isButtonChangeAccountVisible = true;
            isButtonLanguageVisible = true;
            {
                // Visible only when at least one contact is configured, which matches
                // ContactDialogViewModel leaving its list null otherwise.
                var contactList = App.Current?.Configuration?.ContactList;
                isButtonContactsVisible = (contactList != null) && contactList.Any();
            }
            isButtonExitVisible = true;

            // Each command wraps a synchronous handler; the async handlers return at their first
            // await, so the command completes before they finish.
            ButtonNewOrderClickedCommand = ReactiveCommand.Create(() =>
            {
                onButtonNewOrderClicked();
            });

            ButtonCurrentOrdersClickedCommand = ReactiveCommand.Create(() =>
            {
                onButtonCurrentOrdersClicked();
            });

            ButtonOrderHistoryClickedCommand = ReactiveCommand.Create(() =>
            {
                onButtonOrderHistoryClicked();
            });

            ButtonPaymentMethodClickedCommand = ReactiveCommand.Create(() =>
            {
                onButtonPaymentMethodClicked();
            });

            ButtonChangeAccountClickedCommand = ReactiveCommand.Create(() =>
            {
                onButtonChangeAccountClicked();
            });

            ButtonLanguageClickedCommand = ReactiveCommand.Create(() =>
            {
                onButtonLanguageClicked();
            });

            ButtonContactsClickedCommand = ReactiveCommand.Create(() =>
            {
                onButtonContactsClicked();
            });

            ButtonExitClickedCommand = ReactiveCommand.Create(() =>
            {
                onButtonExitClicked();
            });
        }

        private void onButtonNewOrderClicked()
        {
            toolbarCloseDrawer();

            // The current order is cleared before the main view is shown.
            App.Current.Order.Clear();
            (ParentViewModel as BaseViewViewModel)?.ShowView<MainView, MainViewViewModel>(new MainViewViewModel(), true);
        }

        private void onButtonCurrentOrdersClicked()
        {
            showOrderListView(true);
        }

        private void onButtonOrderHistoryClicked()
        {
            showOrderListView(false);
        }

        /// <summary>
        /// isOnlyOpen is true for current orders and false for the order history.
        /// </summary>
        private void showOrderListView(bool isOnlyOpen)
        {
            toolbarCloseDrawer();

            var pageViewModel = new OrderListViewViewModel(isOnlyOpen);
            (ParentViewModel as BaseViewViewModel)?.ShowView<OrderListView, OrderListViewViewModel>(pageViewModel, true);
        }

        private void toolbarCloseDrawer()
        {
            // With no parent, closing the drawer does nothing.
            ParentViewModel?.ProduceToolbarCloseDrawer();
        }

        /// <summary>
        /// Waits for the payment method view. A cancelled result (isOk false) ends here. On success
        /// the current order rechecks its payment method, and the returned value itself is ignored.
        /// </summary>
        private async void onButtonPaymentMethodClicked()
        {
            toolbarCloseDrawer();

            var viewModel = new MethodViewViewModel();
            // The request code ties the returned result to this call; the host activity is looked
            // up from the parent view model.
            var (isOk, _) = await Views.Utilities.ShowViewForResult<MethodView, MethodViewViewModel, int?>(viewModel, (int)ViewsRequestCodeEnum.PaymentMethod, (App.Current as App).FindActivity(ParentViewModel));
            if (!isOk)
            {
                return;
            }

            App.Current.Order.CheckPaymentMethod();
        }

        private AppCompatActivity getActivity()
        {
            return (App.Current as App).FindActivity(ParentViewModel);
        }

        private async void onButtonLanguageClicked()
        {
            toolbarCloseDrawer();

            var viewModel = new LanguageDialogViewModel();
            // The current selection is captured before the dialog opens, so it can be compared
            // with the picked code.
            var selectedLanguageCode = viewModel?.SelectedItem?.Model;

            var view = new LanguageDialog(viewModel);
            var result = await view.ShowForResult();
            // Item1 false means the dialog produced no choice.
            if (!result.Item1)
            {
                return;
            }

            var languageCode = result.Item2;
            // An empty code or the current one ends here. For example, current "en" and picked
            // "en" changes nothing. Codes from LanguageViewModel are trimmed and lower-cased.
            if (string.IsNullOrEmpty(languageCode) || languageCode.Equals(selectedLanguageCode))
            {
                return;
            }

            {
                // The stored preference and the current code are both updated before the restart,
                // so the new activity starts with the chosen language.
                App.Current.Preferences.LanguageCode = languageCode;
                App.Current.CurrentLanguageCode = languageCode;

                var activity = getActivity();
                if (activity == null)
                {
                    return;
                }

                var activityType = activity.GetType();

                // The intent targets the same activity type, so the same screen is rebuilt.
                var intent = new Intent(activity, activityType);

                var windowViewModel = (activity as IViewFor)?.ViewModel as BaseViewViewModel;
                if (windowViewModel != null)
                {
                    // The view model state travels under the "viewModel" extra, with null values
                    // kept in the JSON.
                    intent.PutExtra("viewModel", Json.Utilities.SerializeObject(windowViewModel, NullValueHandling.Include));
                }

                // NewTask with ClearTop starts the activity on a task and clears any activities
                // above an existing instance.
                intent.AddFlags(ActivityFlags.NewTask | ActivityFlags.ClearTop);

                // The new activity is started before the old one is closed.
                activity.StartActivity(intent);

                // Activities implementing IView close through Exit; any other activity is finished
                // directly.
                var iView = activity as IView;
                if (iView != null)
                {
                    iView.Exit();
                }
                else
                {
                    activity.Finish();
                }
            }
        }

        private void onButtonContactsClicked()
        {
            // Unlike the other handlers, this one leaves the drawer open, and the returned task is
            // discarded without being awaited.
            _ = Views.Utilities.ShowContactList();
        }

        private void onButtonChangeAccountClicked()
        {
            toolbarCloseDrawer();

            // The login view is prefilled from the stored credentials, and IsChange is set.
            var viewModel = new LoginViewViewModel() { PhoneNumber = App.Current.Preferences.PhoneNumber, Password = App.Current.Preferences.Password, IsChange = true };
            (ParentViewModel as BaseViewViewModel)?.ShowView<LoginView, LoginViewViewModel>(viewModel, true);
        }

        private void onButtonExitClicked()
        {
            toolbarCloseDrawer();

            // getActivity can return null, and that value is passed through unchanged.
            App.Current.AppUtilities.Exit(getActivity());
        }
    }
}
