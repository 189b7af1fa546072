/*
 * Runs the Android registration-confirmation screen and connects it to its view model with
 * ReactiveUI bindings. After inflation it finds its child views and stores them in fields. On each
 * activation it binds those fields to the view model. The phone number and company name go one way
 * into their fields, while the code, password and name fields are bound two-way so typed text
 * reaches the view model. Section visibility follows boolean view model properties through a
 * converter, and the resend, send and cancel buttons run view model commands. Each binding joins
 * the activation's disposables, so it ends when the activation is torn down.
 */
using System;
using System.Reactive.Disposables;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

using ReactiveUI;

using ua.com.calvevia.online.ui;

using CalveVia.Client.ViewModels;

namespace CalveVia.Client.Views
{
    /// <summary>
    /// Portrait is fixed, and AdjustPan makes the window pan instead of resizing when the soft
    /// keyboard opens, so the visible form layout keeps its size.
    /// </summary>
    [Activity(Label = "@string/calvevia.register.confirmation_code", Theme = "@style/CalveViaTheme.Default", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait, WindowSoftInputMode = SoftInput.AdjustPan)]
    public class RegisterOTPView : BaseView<RegisterOTPViewViewModel>
    {

        /// <summary>
        /// This layout must contain every id searched for in OnAfterInflate; any id it lacks leaves
        /// the matching field null.
        /// </summary>
        protected override int? InflateResourceId
            => Resource.Layout.activity_register_otp;

        #region LayoutPhoneNumber
        private EditText editTextPhoneNumber;
        #endregion LayoutPhoneNumber

        #region LayoutCompany
        private View layoutCompany;
        private EditText editTextCompany;
        #endregion LayoutCompany

        #region ButtonResend
        private View buttonResend;
        #endregion ButtonResend

        #region LayoutOTP
        private View layoutOTP;
        private EditText editTextOTP;
        private EditText editTextPassword;
        private EditText editTextRepeatPassword;
        #endregion LayoutOTP

        #region LayoutName
        private View layoutName;
        private EditText editTextName;
        #endregion LayoutName

        #region LayoutFirstName
        private View layoutFirstName;
        private EditText editTextFirstName;
        #endregion LayoutFirstName

        #region LayoutMiddleName
        private View layoutMiddleName;
        private EditText editTextMiddleName;
        #endregion LayoutMiddleName

        #region LayoutLastName
        private View layoutLastName;
        private EditText editTextLastName;
        #endregion LayoutLastName

        #region ButtonSend
        private View buttonSend;
        #endregion ButtonSend

        #region LayoutModal
        /// <summary>
        /// The visibility binding for this overlay uses a different converter from the other
        /// sections.
        /// </summary>
        private View layoutModal;

        private View buttonCancel;
        #endregion LayoutModal

        /// <summary>
        /// Each section container is found on the activity, and its children are searched inside
        /// it. Several inputs share the platform id Text2 inside their own wrappers, so a search
        /// from the activity could return the wrong one; scoping to the wrapper avoids that. A
        /// missing container leaves all of its fields null.
        /// </summary>
        protected override void OnAfterInflate()
        {
            base.OnAfterInflate();

            View view = null;

            #region LayoutPhoneNumber
            if ((view = this.FindViewById(Resource.Id.layoutPhoneNumber)) != null)
            {
                View textInputLayout = null;

                // The phone wrapper is found by the platform Edit id rather than an app id, and it
                // is not kept because nothing binds to it.
                if ((textInputLayout = view.FindViewById(Android.Resource.Id.Edit)) != null)
                    editTextPhoneNumber = textInputLayout.FindViewById<EditText>(Android.Resource.Id.Text2);

                // The company wrapper is kept in a field because its visibility is bound, unlike
                // the phone wrapper.
                if ((layoutCompany = view.FindViewById(Resource.Id.layoutCompany)) != null)
                    editTextCompany = layoutCompany.FindViewById<EditText>(Android.Resource.Id.Text2);

                buttonResend = view.FindViewById(Resource.Id.buttonResend);
            }
            #endregion LayoutPhoneNumber

            #region LayoutOTP
            if ((view = this.FindViewById(Resource.Id.layoutOTP)) != null)
            {
                View textInputLayout = null;

                // The field layoutOTP holds the confirmation-code wrapper inside the OTP section,
                // not the section itself, so its visibility binding toggles only the code input.
                if ((layoutOTP = view.FindViewById(Resource.Id.layoutConfirmationCode)) != null)
                    editTextOTP = layoutOTP.FindViewById<EditText>(Android.Resource.Id.Text2);

                // The nested ifs append the password length rule from LoginViewViewModel to the
                // existing hint only when both the wrapper and its input exist.
                if ((textInputLayout = view.FindViewById(Resource.Id.layoutPassword)) != null)
                    if ((editTextPassword = textInputLayout.FindViewById<EditText>(Android.Resource.Id.Text2)) != null)
                        AutofitHintEditText.SetEditTextHint(editTextPassword, AutofitHintEditText.GetEditTextHint(editTextPassword) + LoginViewViewModel.GetPasswordLengthRestrictionEditTextHint());

                if ((textInputLayout = view.FindViewById(Resource.Id.layoutRepeatPassword)) != null)
                    if ((editTextRepeatPassword = textInputLayout.FindViewById<EditText>(Android.Resource.Id.Text2)) != null)
                        AutofitHintEditText.SetEditTextHint(editTextRepeatPassword, AutofitHintEditText.GetEditTextHint(editTextRepeatPassword) + LoginViewViewModel.GetPasswordLengthRestrictionEditTextHint());

                // Each name wrapper is kept alongside its input because the view model shows or
                // hides each name field on its own.
                if ((layoutName = view.FindViewById(Resource.Id.layoutName)) != null)
                    editTextName = layoutName.FindViewById<EditText>(Android.Resource.Id.Text2);

                if ((layoutFirstName = view.FindViewById(Resource.Id.layoutFirstName)) != null)
                    editTextFirstName = layoutFirstName.FindViewById<EditText>(Android.Resource.Id.Text2);

                if ((layoutMiddleName = view.FindViewById(Resource.Id.layoutMiddleName)) != null)
                    editTextMiddleName = layoutMiddleName.FindViewById<EditText>(Android.Resource.Id.Text2);

                if ((layoutLastName = view.FindViewById(Resource.Id.layoutLastName)) != null)
                    editTextLastName = layoutLastName.FindViewById<EditText>(Android.Resource.Id.Text2);

                buttonSend = view.FindViewById(Resource.Id.buttonSend);
            }
            #endregion LayoutOTP

            #region LayoutModal
            // The modal is searched from the activity root, outside both sections, so it is found
            // even when those sections are missing.
            if ((layoutModal = this.FindViewById(Resource.Id.layoutModal)) != null)
                buttonCancel = layoutModal.FindViewById(Resource.Id.buttonCancel);
            #endregion LayoutModal
        }

        protected override void OnWhenActivated(CompositeDisposable disposables)
        {
            // Each binding below reads a field filled in OnAfterInflate.
            base.OnWhenActivated(disposables);

            #region LayoutPhoneNumber
            // This is one-way, so edits in this field never reach PhoneNumber.
            this.OneWayBind(this.ViewModel, x => x.PhoneNumber, x => x.editTextPhoneNumber.Text).DisposeWith(disposables);
            #endregion LayoutPhoneNumber

            #region LayoutCompany
            this.OneWayBind(this.ViewModel, x => x.IsLayoutCompanyVisible, x => x.layoutCompany.Visibility, BooleanToViewStatesTypeConverter.Default).DisposeWith(disposables);
            this.OneWayBind(this.ViewModel, x => x.CompanyName, x => x.editTextCompany.Text).DisposeWith(disposables);
            #endregion LayoutCompany

            #region buttonResend
            // BindCommand runs the command on click and ties the button's enabled state to the
            // command's CanExecute.
            this.BindCommand(this.ViewModel, x => x.ButtonResendClickedCommand, x => x.buttonResend).DisposeWith(disposables);
            this.OneWayBind(this.ViewModel, x => x.IsButtonResendVisible, x => x.buttonResend.Visibility, BooleanToViewStatesTypeConverter.Default).DisposeWith(disposables);
            #endregion buttonResend

            #region LayoutOTP
            this.OneWayBind(this.ViewModel, x => x.IsLayoutOTPVisible, x => x.layoutOTP.Visibility, BooleanToViewStatesTypeConverter.Default).DisposeWith(disposables);
            // Two-way Bind pushes typed text into OTP and writes view model changes back into the
            // field.
            this.Bind(this.ViewModel, x => x.OTP, x => x.editTextOTP.Text).DisposeWith(disposables);
            this.Bind(this.ViewModel, x => x.Password, x => x.editTextPassword.Text).DisposeWith(disposables);
            // WhenAnyValue emits the current EntryPasswordPlaceholder on subscription and again on
            // each change, and every emitted value replaces the whole hint on the password field.
            this.ViewModel.WhenAnyValue(x => x.EntryPasswordPlaceholder).Subscribe(x => AutofitHintEditText.SetEditTextHint(editTextPassword, x)).DisposeWith(disposables);
            this.Bind(this.ViewModel, x => x.RepeatPassword, x => x.editTextRepeatPassword.Text).DisposeWith(disposables);
            // Same placeholder handling as the password field, using its own view model property
            // for the repeat field.
            this.ViewModel.WhenAnyValue(x => x.EntryRepeatPasswordPlaceholder).Subscribe(x => AutofitHintEditText.SetEditTextHint(editTextRepeatPassword, x)).DisposeWith(disposables);
            this.Bind(this.ViewModel, x => x.Name, x => x.editTextName.Text).DisposeWith(disposables);
            this.OneWayBind(this.ViewModel, x => x.IsLayoutNameVisible, x => x.layoutName.Visibility, BooleanToViewStatesTypeConverter.Default).DisposeWith(disposables);
            this.Bind(this.ViewModel, x => x.FirstName, x => x.editTextFirstName.Text).DisposeWith(disposables);
            this.OneWayBind(this.ViewModel, x => x.IsLayoutFirstNameVisible, x => x.layoutFirstName.Visibility, BooleanToViewStatesTypeConverter.Default).DisposeWith(disposables);
            this.Bind(this.ViewModel, x => x.MiddleName, x => x.editTextMiddleName.Text).DisposeWith(disposables);
            this.OneWayBind(this.ViewModel, x => x.IsLayoutMiddleNameVisible, x => x.layoutMiddleName.Visibility, BooleanToViewStatesTypeConverter.Default).DisposeWith(disposables);
            this.Bind(this.ViewModel, x => x.LastName, x => x.editTextLastName.Text).DisposeWith(disposables);
            this.OneWayBind(this.ViewModel, x => x.IsLayoutLastNameVisible, x => x.layoutLastName.Visibility, BooleanToViewStatesTypeConverter.Default).DisposeWith(disposables);
            // Sending depends on the bindings above having already pushed the code, password and
            // name text into the view model.
            this.BindCommand(this.ViewModel, x => x.ButtonSendClickedCommand, x => x.buttonSend).DisposeWith(disposables);
            #endregion LayoutOTP

            #region LayoutModal
            // This binding uses the UseInvisible converter instead of Default, the only visibility
            // binding here that does.
            this.OneWayBind(this.ViewModel, x => x.IsLayoutModalVisible, x => x.layoutModal.Visibility, BooleanToViewStatesTypeConverter.UseInvisible).DisposeWith(disposables);
            this.BindCommand(this.ViewModel, x => x.LayoutModalButtonCancelClickedCommand, x => x.buttonCancel).DisposeWith(disposables);
            // The cancel button has its own visibility flag, so the modal can show without it.
            this.OneWayBind(this.ViewModel, x => x.IsLayoutModalButtonCancelVisible, x => x.buttonCancel.Visibility, BooleanToViewStatesTypeConverter.Default).DisposeWith(disposables);
            #endregion LayoutModal
        }
    }
}
