/*
 * Registration screen. After inflation it finds the phone-number field, the company row and its
 * text box, the send and login buttons, and a modal panel with resend and cancel buttons. On each
 * activation it binds them to RegisterViewViewModel. The phone number is bound both ways, the
 * company name flows only from the view model to the field, and clicks on the company row and the
 * buttons run view model commands. Visibility of the company row, the login button, the modal
 * panel and its buttons follows view model flags.
 */
using System.Reactive.Disposables;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using ReactiveUI;

namespace CalveVia.Client.Views
{
    [Activity(Label = "@string/calvevia.register", Theme = "@style/CalveViaTheme.Default", ScreenOrientation = ScreenOrientation.Portrait, WindowSoftInputMode = SoftInput.AdjustPan)]
    public class RegisterView : BaseDraweredView<global::CalveVia.Client.ViewModels.RegisterViewViewModel>
    {
        protected override int? InflateResourceId => Resource.Layout.activity_register_view;

        private EditText editTextPhoneNumber;
        private View layoutCompany;
        private EditText editTextCompany;
        private View buttonSend;
        private View buttonLogin;
        private View layoutModal;
        private View buttonResend;
        private View buttonCancel;

        protected override void OnAfterInflate()
        {
            base.OnAfterInflate();

            {
                // Child lookups start from the root view. If root_view is missing, the phone,
                // company, send and login fields all stay null.
                View rootView = null;
                if ((rootView = FindViewById(Resource.Id.root_view)) != null)
                {
                    {
                        View view = null;
                        // The phone row is found by the platform Edit id and its text box by the
                        // platform Text2 id. The company row uses the same Text2 id, so each
                        // lookup starts from its own row to get the right box.
                        if ((view = rootView.FindViewById(global::Android.Resource.Id.Edit)) != null)
                        {
                            editTextPhoneNumber = view.FindViewById<EditText>(global::Android.Resource.Id.Text2);
                        }

                    }

                    {
                        if ((layoutCompany = rootView.FindViewById(Resource.Id.layout_company)) != null)
                        {
                            editTextCompany = layoutCompany.FindViewById<EditText>(global::Android.Resource.Id.Text2);
                        }

                    }

                    buttonSend = rootView.FindViewById(Resource.Id.button_send);
                    buttonLogin = rootView.FindViewById(Resource.Id.button_login);
                }
            }
            {
                // The modal panel is looked up from the activity, not from the root view, so it is
                // found even when root_view is absent.
                if ((layoutModal = FindViewById(Resource.Id.layout_modal)) != null)
                {
                    buttonResend = layoutModal.FindViewById(Resource.Id.button_resend);
                    buttonCancel = layoutModal.FindViewById(Resource.Id.button_cancel);
                }

            }

        }

        protected override void OnWhenActivated(CompositeDisposable disposables)
        {
            base.OnWhenActivated(disposables);

            // Two-way binding: typing updates PhoneNumber, and view model changes update the
            // field.
            this.Bind(ViewModel, x => x.PhoneNumber, x => x.editTextPhoneNumber.Text).DisposeWith(disposables);
            this.OneWayBind(ViewModel, x => x.IsLayoutCompanyVisible, x => x.layoutCompany.Visibility, BooleanToViewStatesTypeConverter.Default).DisposeWith(disposables);
            // One way only, so text typed into the company field is not written back to
            // CompanyName.
            this.OneWayBind(ViewModel, x => x.CompanyName, x => x.editTextCompany.Text).DisposeWith(disposables);
            this.BindCommand(ViewModel, x => x.LayoutCompanyClickedCommand, x => x.layoutCompany).DisposeWith(disposables);
            this.BindCommand(ViewModel, x => x.ButtonSendClickedCommand, x => x.buttonSend).DisposeWith(disposables);
            this.BindCommand(ViewModel, x => x.ButtonLoginClickedCommand, x => x.buttonLogin).DisposeWith(disposables);
            this.OneWayBind(ViewModel, x => x.IsButtonLoginVisible, x => x.buttonLogin.Visibility, BooleanToViewStatesTypeConverter.Default).DisposeWith(disposables);
            // The modal panel uses the UseInvisible converter, while every other visibility
            // binding here uses Default.
            this.OneWayBind(ViewModel, x => x.IsLayoutModalVisible, x => x.layoutModal.Visibility, BooleanToViewStatesTypeConverter.UseInvisible).DisposeWith(disposables);
            this.BindCommand(ViewModel, x => x.LayoutModalButtonResendClickedCommand, x => x.buttonResend).DisposeWith(disposables);
            this.OneWayBind(ViewModel, x => x.IsLayoutModalButtonResendVisible, x => x.buttonResend.Visibility, BooleanToViewStatesTypeConverter.Default).DisposeWith(disposables);
            this.BindCommand(ViewModel, x => x.LayoutModalButtonCancelClickedCommand, x => x.buttonCancel).DisposeWith(disposables);
            this.OneWayBind(ViewModel, x => x.IsLayoutModalButtonCancelVisible, x => x.buttonCancel.Visibility, BooleanToViewStatesTypeConverter.Default).DisposeWith(disposables);
        }
    }
}
