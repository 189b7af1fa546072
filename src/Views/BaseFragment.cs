/*
 * Base dialog fragment that inflates a layout chosen by the subclass. It gives subclasses three
 * hooks: one on every ViewModel change, one after inflation, and one on each activation with a
 * disposables bag scoped to that activation.
 */
using System;
using System.Linq.Expressions;
using System.Reactive.Disposables;
using Android.OS;
using Android.Support.V4.App;
using Android.Views;
using ReactiveUI;
using ReactiveUI.AndroidSupport;

namespace CalveVia.Client.Views
{
	public abstract class BaseFragment<TViewModel> : ReactiveDialogFragment<TViewModel> where TViewModel : class
	{
		protected abstract int InflateResourceId { get; }

		protected BaseFragment()
		{
			// WhenAnyValue also emits the current value on subscribe, so onViewModelChanged runs
			// once here during base construction, before any subclass constructor body.
			this.WhenAnyValue(x => x.ViewModel).Subscribe(x => this.onViewModelChanged());
			this.WhenActivated(this.OnWhenActivated);
		}

		protected virtual void onViewModelChanged()
		{
		}

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			// attachToRoot is false because the fragment machinery attaches the returned view
			// itself.
			View view = inflater.Inflate(this.InflateResourceId, container, false);
			this.OnAfterInflate(inflater, view);

			return view;
		}

		protected virtual void OnAfterInflate(LayoutInflater inflater, View view)
		{
		}

		protected virtual void OnWhenActivated(CompositeDisposable disposables)
		{
		}
	}
}
