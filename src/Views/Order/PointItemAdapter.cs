/*
 * Recycler adapter for order points that picks its row layout from a PointViewModelTypeEnum value.
 * It passes the change stream and the selection owner and property through to its selectable base
 * class.
 */
using System;
using System.Linq.Expressions;

using DynamicData;

using Android.Support.V7.Widget;
using Android.Views;

using CalveVia.Client.ViewModels.Order;

namespace CalveVia.Client.Views.Order
{
	public class PointItemAdapter<TViewModel> : BaseSelectableRecyclerViewAdapter<TViewModel, PointViewModel, PointItemViewHolder<TViewModel>> where TViewModel : class
	{
		/// <summary>
		/// Defaults to Order, but the constructor always overwrites it with the given type.
		/// </summary>
		public PointViewModelTypeEnum Type { get; } = PointViewModelTypeEnum.Order;

		public PointItemAdapter(IObservable<IChangeSet<PointViewModel>> backingList, TViewModel selectableObserver, Expression<Func<TViewModel, PointViewModel>> selectableObserverPropertyExpression, PointViewModelTypeEnum type) : base(backingList, selectableObserver, selectableObserverPropertyExpression)
		{
			this.Type = type;
		}

		protected override int InflateResourceId
		{
			get
			{
				// OrderList uses the list row, while Order and OrderDetail share the detail row.
				// Any other value falls back to the plain point row.
				switch (this.Type)
				{
					case PointViewModelTypeEnum.OrderList:
						return CalveVia.Client.Views.Order.Resource.Layout.OrderPointItemListView;

					case PointViewModelTypeEnum.Order:
					case PointViewModelTypeEnum.OrderDetail:
						return CalveVia.Client.Views.Order.Resource.Layout.OrderPointItemDetailView;

					default:
						return CalveVia.Client.Views.Order.Resource.Layout.OrderPointItemView;
				}
			}
		}

		protected override RecyclerView.ViewHolder OnCreateViewHolder(View view)
		{
			return new PointItemViewHolder<TViewModel>(this, view);
		}
	}
}
