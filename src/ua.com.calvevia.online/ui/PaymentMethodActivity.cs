/*
 * Hosts the payment method fragment and, on back, reports Ok only when
 * App.Current.OrderPaymentMethodList differs from what it was at OnCreate. The comparison uses the
 * list's JSON serialisation.
 */
using System;
using System.Linq;

using Android.App;
using Android.Content.PM;
using Android.OS;

using Utilities = ua.com.calvevia.online.Utilities;
using Utilities2 = CalveVia.Online.Json.Utilities;

using CalveVia.Online;
using CalveVia.Online.Json;

namespace ua.com.calvevia.online.ui
{
    [Activity(Theme = "@style/CalveViaTheme.Default", ScreenOrientation = ScreenOrientation.Portrait)]
    public class PaymentMethodActivity : BaseActivity
    {
        public const int REQUEST_CODE = 5;

        private PaymentMethodFragment fragment;
        /// <summary>
        /// JSON of the list at OnCreate; null when the list was null or empty.
        /// </summary>
        private String valuePrevious;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            OnCreateInflate(Resource.Layout.payment_activity);

            ToolbarLogo = Utilities.ColorizeToolbarLogo(this, Resource.Drawable.credit_card);
            ToolbarTitle = Resources.GetString(Resource.String.title_payment_method_activity);
            ToolbarSubtitle = "";
            ToolbarBackButtonVisible = true;

            fragment = SupportFragmentManager.FindFragmentById(Resource.Id.fragment) as PaymentMethodFragment;

            var list = App.Current.OrderPaymentMethodList;
            if (list != null && list.Any())
                valuePrevious = Utilities2.SerializeObject(list);
        }

        protected override bool OnBackPressedLocal()
        {
            String value = null;
            var list = App.Current.OrderPaymentMethodList;
            if (list != null && list.Any())
                value = Utilities2.SerializeObject(list);

            // Both empty gives Canceled and exactly one empty gives Ok. When both are present, a
            // case-insensitive string comparison decides; for example, no previous list and one
            // method now gives Ok.
            SetResult((String.IsNullOrEmpty(value) == String.IsNullOrEmpty(valuePrevious) && (String.IsNullOrEmpty(value) || value.Equals(valuePrevious, StringComparison.OrdinalIgnoreCase))) ? Result.Canceled : Result.Ok);

            return base.OnBackPressedLocal();
        }
    }
}
