/*
 * A dialog that returns a payment Method by hosting a MethodFragment from its layout and giving
 * that fragment the dialog's own view model. The handover is tried both after inflation and after
 * a view-model change, so it happens once both are present, whichever comes first.
 */
using System;
using Android.Views;
using CalveVia.Client.Models.Payment;
using CalveVia.Client.ViewModels.Payment;
using ua.com.calvevia.online.ui.Payment;
using AndroidUri = Android.Net.Uri;

namespace CalveVia.Client.Views.Payment
{
	public class MethodDialog : BaseDialogForResult<MethodDialogViewModel, Method>
	{
		public const string TAG = "payment_method_dialog";

		protected override string Tag => TAG;
		protected override int InflateResourceId => Resource.Layout.payment_method_dialog;

		private MethodFragment fragment;

		protected override void OnAfterInflate(LayoutInflater inflater, View view)
		{
			base.OnAfterInflate(inflater, view);
			fragment = FragmentManager.FindFragmentById(Resource.Id.fragment) as MethodFragment;
			setFragmentViewModel();
		}

		public MethodDialog(MethodDialogViewModel viewModel) : base(viewModel)
		{
		}

		private void setFragmentViewModel()
		{
			// Assigned only once: a fragment that already has a view model keeps it.
			if (ViewModel == null || fragment == null || fragment.ViewModel != null)
				return;
			fragment.ViewModel = ViewModel;
		}

		protected override void onViewModelChanged()
		{
			base.onViewModelChanged();
			setFragmentViewModel();
		}
		public override void OnDestroy()
		{
			base.OnDestroy();
			if (fragment != null)
			{
				// CommitAllowingStateLoss lets the removal go through even after state has been
				// saved.
				var transaction = FragmentManager.BeginTransaction();
				transaction.Remove(fragment);
				transaction.CommitAllowingStateLoss();
			}
		}
	}
}
