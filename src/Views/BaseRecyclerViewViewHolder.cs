/*
 * Base holder that keeps its adapter and calls OnCreateView from the constructor. It tracks two
 * disposable bags. MainDisposable lives as long as the holder. BindingDisposable covers one
 * ViewModel: it is disposed when ViewModel is about to change and recreated lazily on next access.
 * onViewModelChanged runs after each non-null ViewModel assignment, and Dispose unhooks both
 * events and disposes both bags.
 */
using System;
using System.Linq.Expressions;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Android.Support.V7.Widget;
using Android.Views;
using ReactiveUI;

namespace CalveVia.Client.Views
{
	public abstract class BaseRecyclerViewViewHolder<TAdapter, TViewModel> : ReactiveUI.AndroidSupport.ReactiveRecyclerViewViewHolder<TViewModel> where TAdapter : ReactiveUI.AndroidSupport.ReactiveRecyclerViewAdapter<TViewModel> where TViewModel : class, ReactiveUI.IReactiveObject
	{
		public TAdapter Adapter { get; private set; }

		private CompositeDisposable mainDisposable;
		protected CompositeDisposable MainDisposable
		{
			// Created lazily, so access after disposal returns a fresh bag.
			get {
				if (this.mainDisposable == null)
					this.mainDisposable = new CompositeDisposable();
				return this.mainDisposable;
			}
		}

		private CompositeDisposable bindingDisposable;
		protected CompositeDisposable BindingDisposable
		{
			get
			{
				if (this.bindingDisposable == null)
					this.bindingDisposable = new CompositeDisposable();
				return this.bindingDisposable;
			}
		}

		public BaseRecyclerViewViewHolder(TAdapter adapter, View view): base(view)
		{
			this.Adapter = adapter;

			// Runs inside the base constructor, before derived constructor bodies, so fields set
			// there are not yet assigned.
			this.OnCreateView(view);

			this.PropertyChanging += this.onPropertyChanging;
			this.PropertyChanged += this.onPropertyChanged;
		}

		void onPropertyChanging(object sender, ReactiveUI.PropertyChangingEventArgs e)
		{
			// PropertyChanging fires before the value is replaced, so bindings to the old
			// ViewModel are disposed first.
			if (e.PropertyName.Equals("ViewModel"))
				this.onViewModelChanging();
		}

		void onPropertyChanged(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
		{
			// Assigning null skips the hook, so subclasses always see a non-null ViewModel.
			if (e.PropertyName.Equals("ViewModel") && this.ViewModel != null)
				this.onViewModelChanged();
		}

		protected virtual void onViewModelChanging()
		{
			this.bindingDisposable?.Dispose();
			// Clearing the field makes the next BindingDisposable access create a new bag for the
			// new ViewModel.
			this.bindingDisposable = null;
		}

		protected virtual void onViewModelChanged()
		{
		}

		/// <summary>
		/// Events are unhooked and bags disposed only on an explicit dispose, not during
		/// finalization.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				this.PropertyChanging -= this.onPropertyChanging;
				this.PropertyChanged -= this.onPropertyChanged;

				this.mainDisposable?.Dispose();
				this.mainDisposable = null;

				this.bindingDisposable?.Dispose();
				this.bindingDisposable = null;
			}
			base.Dispose(disposing);
		}

		protected abstract void OnCreateView(View view);
	}
}
