/*
 * Activity form of the payment method picker, giving an int? result. Like the dialog, it hands its
 * view model to the MethodFragment in its layout, using the same one-time guard. It wires the
 * for-result defaults itself and reports a failed result when it is destroyed.
 */
using System;
using System.Reactive.Disposables;
using AndroidUri = Android.Net.Uri;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Text;
using Android.Views;
using CalveVia.Client.Common;
using CalveVia.Client.Models.Payment;
using CalveVia.Client.ViewModels.Payment;
using ua.com.calvevia.online.ui.Payment;

namespace CalveVia.Client.Views.Payment
{
	[Activity(Label = "@string/calvevia.payment_method",
		Theme = "@style/CalveViaTheme.Default",
		ScreenOrientation = ScreenOrientation.Portrait,
		WindowSoftInputMode = SoftInput.AdjustPan)]
	public class MethodView : BaseView<MethodViewViewModel>, IViewForResult<MethodViewViewModel, int?>
	{
		public const int REQUEST_CODE = 5;

		protected override int? InflateResourceId => Resource.Layout.payment_method_view;

		private MethodFragment fragment;
		/// <summary>
		/// Passed by reference to the result helper on every SetWindowResult call.
		/// </summary>
		private bool isResultSet;

		protected override void OnAfterInflate()
		{
			base.OnAfterInflate();
			fragment = SupportFragmentManager.FindFragmentById(Resource.Id.fragment) as MethodFragment;
			setFragmentViewModel();
		}
		protected override void OnDestroy()
		{
			base.OnDestroy();
			if (fragment != null)
			{
				var transaction = SupportFragmentManager.BeginTransaction();
				transaction.Remove(fragment);
				transaction.CommitAllowingStateLoss();
			}
			// Destroying the activity always reports a failure; whether an earlier result wins is
			// left to the helper and isResultSet.
			SetWindowResult(false);
		}

		protected override void onViewModelChanged()
		{
			base.onViewModelChanged();
			// False is passed here and in OnWhenActivated, next to the base calls made just
			// before.
			this.DefaultViewForResultOnViewModelChanged(false);
			setFragmentViewModel();
		}
		private void setFragmentViewModel()
		{
			if (ViewModel == null || fragment == null || fragment.ViewModel != null)
				return;
			fragment.ViewModel = ViewModel;
		}

		protected override void OnWhenActivated(CompositeDisposable disposables)
		{
			base.OnWhenActivated(disposables);
			this.DefaultViewForResultOnWhenActivated(disposables, false);
		}

		#region IViewForResult
		public void SetWindowResult(bool isSuccess, int? result = default) => this.DefaultViewForResultSetWindowResult(isSuccess, result, ref isResultSet);
		#endregion
	}
}
