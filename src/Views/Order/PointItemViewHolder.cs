/*
 * Recycler-view row for one PointViewModel. It finds the index, primary and secondary text views
 * once, then binds them to the row's view model each time that changes.
 */
using System.Reactive.Disposables;
using Android.Views;
using Android.Widget;
using CalveVia.Client.ViewModels.Order;
using ReactiveUI;

namespace CalveVia.Client.Views.Order
{
	public class PointItemViewHolder<TViewModel> : BaseSelectableRecyclerViewViewHolder<PointItemAdapter<TViewModel>, TViewModel, PointViewModel> where TViewModel : class
	{
		TextView textViewIndex;
		TextView textViewPrimary;
		TextView textViewSecondary;

		public PointItemViewHolder(PointItemAdapter<TViewModel> adapter, View view) : base(adapter, view)
		{
		}

		protected override void OnCreateView(View view)
		{
			// The letter label sits in the view with the platform Icon id, not in an image.
			textViewIndex = view.FindViewById<TextView>(Android.Resource.Id.Icon);
			textViewPrimary = view.FindViewById<TextView>(Android.Resource.Id.Text1);
			textViewSecondary = view.FindViewById<TextView>(Android.Resource.Id.Text2);
		}

		protected override void onViewModelChanged()
		{
			base.onViewModelChanged();

			// All three bindings go into BindingDisposable, which is owned by the base holder.
			this.OneWayBind(ViewModel, x => x.IndexText, x => x.textViewIndex.Text)
				.DisposeWith(BindingDisposable);
			this.OneWayBind(ViewModel, x => x.PrimaryText, x => x.textViewPrimary.Text)
				.DisposeWith(BindingDisposable);
			this.OneWayBind(ViewModel, x => x.SecondaryText, x => x.textViewSecondary.Text)
				.DisposeWith(BindingDisposable);
		}
	}
}
