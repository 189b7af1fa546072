/*
 * Base RecyclerView adapter over a DynamicData change-set stream. It inflates one layout per item,
 * lets subclasses adjust the view, and builds the holder by reflection on TViewHolder.
 */
using System;
using System.Linq.Expressions;
using Android.Views;
using Android.Support.V7.Widget;
using DynamicData;
using ReactiveUI;
using ReactiveUI.AndroidSupport;
using ua.com.calvevia.online;

namespace CalveVia.Client.Views
{
	public abstract class BaseRecyclerViewAdapter<TViewModel, TViewHolder> : ReactiveRecyclerViewAdapter<TViewModel> where TViewModel : class, IReactiveObject where TViewHolder : ReactiveRecyclerViewViewHolder<TViewModel>
	{
		protected abstract int InflateResourceId { get; }


		public BaseRecyclerViewAdapter(IObservable<IChangeSet<TViewModel>> backingList) : base(backingList)
		{
		}

		public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
		{
			// attachToRoot is false because RecyclerView attaches item views itself.
			View view = LayoutInflater.From(parent.Context.GetContext(0)).Inflate(InflateResourceId, parent, false);
			return this.OnCreateViewHolder(this.OnAfterInflate(view));
		}

		protected virtual View OnAfterInflate(View view)
		{
			return view;
		}

		protected virtual RecyclerView.ViewHolder OnCreateViewHolder(View view)
		{
			// Needs a public TViewHolder constructor taking only a View; a holder whose
			// constructor also takes the adapter needs this method overridden.
			return Activator.CreateInstance(typeof(TViewHolder), view) as TViewHolder;
		}
	}
}
