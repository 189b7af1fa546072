/*
 * Android login screen that connects a ReactiveUI view model to widgets from the LoginView layout.
 * OnAfterInflate looks each widget up once, reaching the login controls through the gridLogin
 * container and the cancel button through layoutModal; a field stays null when its container or
 * child is absent. OnWhenActivated then reads those fields to set up two-way text bindings,
 * one-way visibility and input-type bindings, command bindings and subscriptions that push images,
 * hints and button text. Every binding is added to the activation's disposables, so all of them
 * are released together.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Text;
using Android.Widget;
using ReactiveUI;
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using CalveVia.Client.ViewModels;
using Android.Views;

namespace CalveVia.Client.Views
{
    /// <summary>
    /// Locks the screen to portrait and pans the window rather than resizing it when the soft
    /// keyboard opens.
    /// </summary>
    [Activity(Label = "@string/calvevia.login", Theme = "@style/CalveViaTheme.Default", ScreenOrientation = ScreenOrientation.Portrait, WindowSoftInputMode = SoftInput.AdjustPan)]
    public class LoginView : BaseDraweredView<LoginViewViewModel>
    {
        private ImageView imageViewPhoneNumber;
        private EditText editTextPhoneNumber;
        private EditText editTextPassword;
        private View layoutCompany;
        private EditText editTextCompany;
        private ua.com.calvevia.online.ui.ImageButton buttonLogin;
        private View buttonForgotPassword;
        private View buttonRegister;
        private View layoutModal;
        private View buttonCancel;

        protected override int? InflateResourceId => Resource.Layout.LoginView;

        protected override void OnAfterInflate()
        {
            base.OnAfterInflate();

            View gridLogin;
            // When gridLogin is missing, no login field is assigned and all of them remain null.
            if ((gridLogin = FindViewById(Resource.Id.gridLogin)) != null)
            {
                View layoutPhoneNumber;
                if ((layoutPhoneNumber = gridLogin.FindViewById(Resource.Id.layoutPhoneNumber)) != null)
                {
                    // Each input row reuses the framework Icon and Text1 ids, so rows are found by
                    // container first and then by these shared child ids.
                    imageViewPhoneNumber = layoutPhoneNumber.FindViewById<ImageView>(Android.Resource.Id.Icon);
                    editTextPhoneNumber = layoutPhoneNumber.FindViewById<EditText>(Android.Resource.Id.Text1);
                }

                View layoutPassword;
                if ((layoutPassword = gridLogin.FindViewById(Resource.Id.layoutPassword)) != null)
                {
                    if ((editTextPassword = layoutPassword.FindViewById<EditText>(Android.Resource.Id.Text1)) != null)
                    {
                        // Adds the view model's password-length text to the end of the hint
                        // already on the field.
                        ua.com.calvevia.online.ui.AutofitHintEditText.SetEditTextHint(editTextPassword, ua.com.calvevia.online.ui.AutofitHintEditText.GetEditTextHint(editTextPassword) + LoginViewViewModel.GetPasswordLengthRestrictionEditTextHint());
                    }
                }

                // layoutCompany is kept as a field because the whole row, not just its text box,
                // is bound to a visibility flag and a click command.
                if ((layoutCompany = gridLogin.FindViewById(Resource.Id.layoutCompany)) != null)
                {
                    editTextCompany = layoutCompany.FindViewById<EditText>(Android.Resource.Id.Text1);
                }

                buttonLogin = gridLogin.FindViewById<ua.com.calvevia.online.ui.ImageButton>(Resource.Id.buttonLogin);
                buttonForgotPassword = gridLogin.FindViewById(Resource.Id.buttonForgotPassword);
                buttonRegister = gridLogin.FindViewById(Resource.Id.buttonRegister);
            }

            // The modal container and its cancel button are found outside gridLogin, so they are
            // assigned even when the login grid is absent.
            if ((layoutModal = FindViewById(Resource.Id.layoutModal)) != null)
            {
                buttonCancel = layoutModal.FindViewById(Resource.Id.buttonCancel);
            }
        }

        protected override void OnWhenActivated(CompositeDisposable disposables)
        {
            base.OnWhenActivated(disposables);

            // A two-way binding, so typing updates PhoneNumber and view model changes rewrite the
            // field.
            this.Bind(ViewModel, x => x.PhoneNumber, x => x.editTextPhoneNumber.Text).DisposeWith(disposables);
            ViewModel.WhenAnyValue(x => x.EntryUsernameImageResource).Subscribe(x =>
            {
                // The null-conditional call skips the update when the icon view was not found.
                imageViewPhoneNumber?.SetImageResource(x);
            }).DisposeWith(disposables);
            // The view model chooses the keyboard type, which lets one field take different kinds
            // of username input.
            this.OneWayBind(ViewModel, x => x.EntryUsernameKeyboard, x => x.editTextPhoneNumber.InputType).DisposeWith(disposables);
            ViewModel.WhenAnyValue(x => x.EntryUsernamePlaceholder).Subscribe(x =>
            {
                ua.com.calvevia.online.ui.AutofitHintEditText.SetEditTextHint(editTextPhoneNumber, x);
            }).DisposeWith(disposables);
            this.Bind(ViewModel, x => x.Password, x => x.editTextPassword.Text).DisposeWith(disposables);
            ViewModel.WhenAnyValue(x => x.EntryPasswordPlaceholder).Subscribe(x =>
            {
                ua.com.calvevia.online.ui.AutofitHintEditText.SetEditTextHint(editTextPassword, x);
            }).DisposeWith(disposables);
            this.OneWayBind(ViewModel, x => x.IsLayoutCompanyVisible, x => x.layoutCompany.Visibility, null, BooleanToViewStatesTypeConverter.Default).DisposeWith(disposables);
            // One-way only: the company text is shown here and set by the view model, with changes
            // made through the row's click command.
            this.OneWayBind(ViewModel, x => x.CompanyName, x => x.editTextCompany.Text).DisposeWith(disposables);
            this.BindCommand(ViewModel, x => x.LayoutCompanyClickedCommand, x => x.layoutCompany).DisposeWith(disposables);
            ViewModel.WhenAnyValue(x => x.ButtonLoginImageResource).Subscribe(x =>
            {
                buttonLogin?.ImageView?.SetImageResource(x);
            }).DisposeWith(disposables);
            ViewModel.WhenAnyValue(x => x.ButtonLoginText).Subscribe(x =>
            {
                // Text is set only when both the login button and its inner text view exist.
                if (buttonLogin?.TextView != null) buttonLogin.TextView.Text = x;
            }).DisposeWith(disposables);
            this.BindCommand(ViewModel, x => x.ButtonLoginClickedCommand, x => x.buttonLogin).DisposeWith(disposables);
            this.OneWayBind(ViewModel, x => x.IsButtonForgotPasswordVisible, x => x.buttonForgotPassword.Visibility, null, BooleanToViewStatesTypeConverter.Default).DisposeWith(disposables);
            this.BindCommand(ViewModel, x => x.ButtonForgotPasswordClickedCommand, x => x.buttonForgotPassword).DisposeWith(disposables);
            this.OneWayBind(ViewModel, x => x.IsButtonRegisterVisible, x => x.buttonRegister.Visibility, null, BooleanToViewStatesTypeConverter.Default).DisposeWith(disposables);
            this.BindCommand(ViewModel, x => x.ButtonRegisterClickedCommand, x => x.buttonRegister).DisposeWith(disposables);

            // Unlike the other visibility bindings, this one uses the UseInvisible converter
            // option.
            this.OneWayBind(ViewModel, x => x.IsLayoutModalVisible, x => x.layoutModal.Visibility, null, BooleanToViewStatesTypeConverter.UseInvisible).DisposeWith(disposables);
            this.BindCommand(ViewModel, x => x.LayoutModalButtonCancelClickedCommand, x => x.buttonCancel).DisposeWith(disposables);
            // Binds the cancel button's visibility separately from the modal's, so the modal can
            // be visible while the button is hidden.
            this.OneWayBind(ViewModel, x => x.IsLayoutModalButtonCancelVisible, x => x.buttonCancel.Visibility, null, BooleanToViewStatesTypeConverter.Default).DisposeWith(disposables);
        }
    }
}
