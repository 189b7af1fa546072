/*
 * Launcher activity with no layout of its own. When it is the task root, it clears the app's
 * exited flag, creates its view model and opens LoginView. LoginView gets the saved phone number
 * and password, with DoStart set. NoHistory keeps this activity off the back stack.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

using ReactiveUI;

namespace CalveVia.Client.Views
{
    [Activity(Label = "@string/app_name", MainLauncher = true, Theme = "@style/CalveViaTheme.Splash", ScreenOrientation = global::Android.Content.PM.ScreenOrientation.Portrait, NoHistory = true, WindowSoftInputMode = SoftInput.AdjustPan)]
    public class SplashView : BaseView<global::CalveVia.Client.ViewModels.SplashViewViewModel>
    {
        protected override int? InflateResourceId => default(int?);

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            // A splash opened on top of an existing task calls Exit and stops here, so the login
            // flow is not started a second time.
            if (!IsTaskRoot)
            {
                Exit();
                return;
            }

            ViewModel = new CalveVia.Client.ViewModels.SplashViewViewModel();

            var app = App.Current;

            app.AppUtilities.IsExited = false;

            var loginViewViewModel = new global::CalveVia.Client.ViewModels.LoginViewViewModel { PhoneNumber = app.Preferences.PhoneNumber, Password = app.Preferences.Password, DoStart = true };
            // The login view model is filled from stored preferences, so the saved credentials
            // reach LoginView before it is shown.
            ViewModel.ShowView<LoginView, global::CalveVia.Client.ViewModels.LoginViewViewModel>(loginViewViewModel, true);
        }
    }
}
