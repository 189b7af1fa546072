/*
 * Dialog that lists ParameterViewModel items in a RecyclerView, lets the user toggle each one, and
 * returns a collection of Parameter values to its caller. The adapter is created once, only when
 * both the inflated list and the view model exist. It stays tied to that view model's
 * ItemCollection. Each row binds its text, icon and checked state, and a tap flips IsChecked and
 * redraws that row. The toolbar confirm item runs the view model's confirm command, or closes the
 * dialog when there is no view model.
 */
using System;
using System.Reactive.Disposables;

using DynamicData.Binding;
using ReactiveUI;

using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Support.V7.Widget;

using CalveVia.Client.ViewModels.Order;
using CalveVia.Client.Models.Order;

namespace CalveVia.Client.Views.Order
{
	public class ParameterDialog : BaseDialogForResult<ParameterDialogViewModel, System.Collections.Generic.IEnumerable<Parameter>>
	{
		public const string TAG = "order_parameter_dialog";
		public const int REQUEST_CODE = 20;

		RecyclerView recyclerView;
		ItemAdapter recyclerViewAdapter;

		protected override string Tag => TAG;
		protected override int InflateResourceId => CalveVia.Client.Views.Order.Resource.Layout.Dialog;

		protected override void OnAfterInflate(LayoutInflater inflater, Android.Views.View view)
		{
			base.OnAfterInflate(inflater, view);

			if (Toolbar != null)
			{
				// Menu setup depends on the toolbar; without one, no confirm item is added and no
				// click handler is attached.
				Toolbar.InflateMenu(ua.com.calvevia.client.Resource.Menu.Confirm);
				ua.com.calvevia.online.ui.Utilities.ColorizeToolbarMenu(ua.com.calvevia.online.PlatformUtilities.GetContext(inflater?.Context, 0), Toolbar.Menu);

				Toolbar.MenuItemClick += onMenuItemClick;
			}

			recyclerView = view.FindViewById<RecyclerView>(Android.Resource.Id.List);
			setRecyclerViewAdapter();
		}

		private void onMenuItemClick(object sender, Android.Support.V7.Widget.Toolbar.MenuItemClickEventArgs e)
		{
			int itemId = e.Item.ItemId;

			if (itemId == Resource.Id.action_confirm)
			{
				if (ViewModel == null)
				{
					CloseWindow();
				}
				else
				{
					ViewModel.ToolbarMenuConfirmClickedCommand.Execute().Subscribe();
				}
			}
		}

		public ParameterDialog(ParameterDialogViewModel viewModel) : base(viewModel)
		{ }

		protected override void onViewModelChanged()
		{
			base.onViewModelChanged();

			setRecyclerViewAdapter();
		}

		void setRecyclerViewAdapter()
		{
			// Called from both OnAfterInflate and onViewModelChanged because either may happen
			// first. For example, if the view model is set before inflation, this call returns on
			// the null recyclerView, and the call after inflation builds the adapter. A non-null
			// adapter turns later calls into no-ops, so replacing the view model does not rebind
			// the list.
			if (ViewModel == null || recyclerView == null || recyclerViewAdapter != null)
			{
				return;
			}

			recyclerViewAdapter = new ItemAdapter(ViewModel);

			// Tells RecyclerView that item changes do not alter its own size, which lets it skip
			// some layout passes.
			recyclerView.HasFixedSize = true;

			RecyclerView.LayoutManager layoutManager = new LinearLayoutManager(Context);
			recyclerView.SetLayoutManager(layoutManager);

			recyclerView.SetAdapter(recyclerViewAdapter);
		}

		class ItemAdapter : BaseRecyclerViewAdapter<ParameterViewModel, ItemViewHolder>
		{
			/// <summary>
			/// ToObservableChangeSet turns the view model's collection into a DynamicData change
			/// stream that the base adapter follows.
			/// </summary>
			public ItemAdapter(ParameterDialogViewModel viewModel) : base(viewModel.ItemCollection.ToObservableChangeSet()) { }


			protected override int InflateResourceId => CalveVia.Client.Views.Order.Resource.Layout.DialogListItem;

			protected override RecyclerView.ViewHolder OnCreateViewHolder(Android.Views.View view)
			{
				return new ItemViewHolder(this, view);
			}
		}

		class ItemViewHolder : BaseRecyclerViewViewHolder<ItemAdapter, ParameterViewModel>
		{
			public ItemViewHolder(ItemAdapter adapter, Android.Views.View view) : base(adapter, view)
			{ }

			private ImageView imageView { get; set; }
			private TextView textView { get; set; }

			protected override void OnCreateView(Android.Views.View view)
			{
				imageView = view.FindViewById<ImageView>(Android.Resource.Id.Icon);
				textView = view.FindViewById<TextView>(Android.Resource.Id.Text1);
			}

			protected override void onViewModelChanged()
			{
				base.onViewModelChanged();

				// All subscriptions go into BindingDisposable, so they share the holder's binding
				// lifetime.
				this.OneWayBind(ViewModel, x => x.Text, x => x.textView.Text)
					.DisposeWith(BindingDisposable);
				ViewModel.WhenAnyValue(x => x.ImageResource)
					.Subscribe(x => imageView?.SetImageResource(x))
					.DisposeWith(BindingDisposable);
				// The row's Activated state gives it the checked look.
				ViewModel.WhenAnyValue(x => x.IsChecked)
					.Subscribe(x => View.Activated = x) // set "Check" state
					.DisposeWith(BindingDisposable);
				Selected.Subscribe(x =>
				{
					// A tap flips the checked flag, then asks the adapter to redraw the row at
					// position x.
					ViewModel.IsChecked = !ViewModel.IsChecked;
					Adapter?.NotifyItemChanged(x);
				}).DisposeWith(BindingDisposable);
			}
		}
	}
}
