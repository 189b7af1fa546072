// Stand-in for ReactiveUI.AndroidSupport (reactive activity, dialog fragment, recycler adapter and view holder: IViewFor
// plus ICanActivate so ReactiveUI's own WhenActivated/Bind/BindCommand work), the old ReactiveUI API the app was written
// against (ISupportsActivation, ReactiveUI.PropertyChangingEventArgs) and the Android command binder (Click + Enabled).
using System;
using System.ComponentModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using System.Windows.Input;
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Support.V7.Widget;
using Android.Views;
using DynamicData;

namespace ReactiveUI
{
	public interface ISupportsActivation : IActivatableViewModel { }

	public static class SupportsActivationMixins
	{
		public static void WhenActivated(this ISupportsActivation item, Action<CompositeDisposable> block) => ViewForMixins.WhenActivated(item, block);
	}

	public class PropertyChangingEventArgs : EventArgs
	{
		public PropertyChangingEventArgs(string propertyName) { PropertyName = propertyName; }
		public string PropertyName { get; }
	}
}

namespace ReactiveUI.AndroidSupport
{
	public class ReactiveAppCompatActivity : Android.Support.V7.App.AppCompatActivity, ICanActivate, INotifyPropertyChanged
	{
		readonly Subject<Unit> activated = new Subject<Unit>(), deactivated = new Subject<Unit>();
		readonly Subject<(int code, Result result, Intent data)> activityResult = new Subject<(int, Result, Intent)>();

		public event PropertyChangedEventHandler PropertyChanged;
		/// <summary>
		/// Only PropertyChanged is raised here; ReactiveUI's activity is an IReactiveObject that
		/// also raises PropertyChanging and offers Changing and Changed observables.
		/// </summary>
		internal void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

		public IObservable<Unit> Activated => activated;
		public IObservable<Unit> Deactivated => deactivated;

		protected override void OnResume() { base.OnResume(); activated.OnNext(Unit.Default); }
		protected override void OnPause() { base.OnPause(); deactivated.OnNext(Unit.Default); }

		protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
		{
			base.OnActivityResult(requestCode, resultCode, data);
			activityResult.OnNext((requestCode, resultCode, data));
		}

		public Task<Tuple<Result, Intent>> StartActivityForResultAsync(Intent intent, int requestCode)
		{
			var result = activityResult.Where(x => x.code == requestCode).Select(x => Tuple.Create(x.result, x.data)).FirstAsync().ToTask();
			StartActivityForResult(intent, requestCode);
			return result;
		}
	}

	public class ReactiveAppCompatActivity<TViewModel> : ReactiveAppCompatActivity, IViewFor<TViewModel> where TViewModel : class
	{
		TViewModel viewModel;
		public TViewModel ViewModel { get => viewModel; set { if (ReferenceEquals(viewModel, value)) return; viewModel = value; OnPropertyChanged(nameof(ViewModel)); } }
		object IViewFor.ViewModel { get => ViewModel; set => ViewModel = (TViewModel)value; }
	}

	public class ReactiveDialogFragment : Android.Support.V4.App.DialogFragment, ICanActivate, INotifyPropertyChanged
	{
		readonly Subject<Unit> activated = new Subject<Unit>(), deactivated = new Subject<Unit>();

		public event PropertyChangedEventHandler PropertyChanged;
		internal void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

		public IObservable<Unit> Activated => activated;
		public IObservable<Unit> Deactivated => deactivated;

		internal override void PerformResume() { base.PerformResume(); activated.OnNext(Unit.Default); }
		internal override void PerformPause() { base.PerformPause(); deactivated.OnNext(Unit.Default); }
	}

	public class ReactiveDialogFragment<TViewModel> : ReactiveDialogFragment, IViewFor<TViewModel> where TViewModel : class
	{
		TViewModel viewModel;
		public TViewModel ViewModel { get => viewModel; set { if (ReferenceEquals(viewModel, value)) return; viewModel = value; OnPropertyChanged(nameof(ViewModel)); } }
		object IViewFor.ViewModel { get => ViewModel; set => ViewModel = (TViewModel)value; }
	}

	public abstract class ReactiveRecyclerViewAdapter<TViewModel> : RecyclerView.Adapter where TViewModel : class, IReactiveObject
	{
		readonly SourceList<TViewModel> list;
		readonly IDisposable inner;

		protected ReactiveRecyclerViewAdapter(IObservable<IChangeSet<TViewModel>> backingList)
		{
			list = new SourceList<TViewModel>(backingList);
			inner = list.Connect().Subscribe(changes =>
			{
				foreach (var c in changes)
					switch (c.Reason)
					{
						case ListChangeReason.Add: NotifyItemInserted(c.Item.CurrentIndex); break;
						case ListChangeReason.AddRange: NotifyItemRangeInserted(c.Range.Index, c.Range.Count); break;
						case ListChangeReason.Remove: NotifyItemRemoved(c.Item.CurrentIndex); break;
						case ListChangeReason.RemoveRange: NotifyItemRangeRemoved(c.Range.Index, c.Range.Count); break;
						case ListChangeReason.Moved: NotifyItemMoved(c.Item.PreviousIndex, c.Item.CurrentIndex); break;
						case ListChangeReason.Replace: NotifyItemChanged(c.Item.CurrentIndex); break;
						default: NotifyDataSetChanged(); break;
					}
			});
		}

		public override int ItemCount => list.Count;
		public override int GetItemViewType(int position) => base.GetItemViewType(position);
		public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position) => ((IViewFor)holder).ViewModel = GetViewModelByPosition(position);
		public virtual TViewModel GetViewModelByPosition(int position) => position < list.Count ? list.Items.ElementAt(position) : null;

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				inner.Dispose();
				list.Dispose();
			}
			base.Dispose(disposing);
		}
	}

	public class ReactiveRecyclerViewViewHolder<TViewModel> : RecyclerView.ViewHolder, IViewFor<TViewModel>, ICanActivate, INotifyPropertyChanged where TViewModel : class, IReactiveObject
	{
		TViewModel viewModel;
		readonly Subject<Unit> activated = new Subject<Unit>(), deactivated = new Subject<Unit>();

		protected ReactiveRecyclerViewViewHolder(View view) : base(view)
		{
			Selected = Observable.FromEventPattern(h => view.Click += h, h => view.Click -= h).Select(_ => AdapterPosition);
		}

		public event PropertyChangedEventHandler PropertyChanged;
		public event EventHandler<PropertyChangingEventArgs> PropertyChanging;

		public View View => ItemView;
		public IObservable<int> Selected { get; }
		public IObservable<Unit> Activated => activated;
		public IObservable<Unit> Deactivated => deactivated;

		public TViewModel ViewModel
		{
			get => viewModel;
			set
			{
				if (ReferenceEquals(viewModel, value))
					return;
				PropertyChanging?.Invoke(this, new PropertyChangingEventArgs(nameof(ViewModel)));
				viewModel = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ViewModel)));
			}
		}

		object IViewFor.ViewModel { get => ViewModel; set => ViewModel = (TViewModel)value; }

		internal override void Attached(bool attached) => (attached ? activated : deactivated).OnNext(Unit.Default);
	}

	// Android's binding of a command to a view: Click runs it, CanExecute drives Enabled
	sealed class ViewCommandBinder : ICreatesCommandBinding
	{
		public int GetAffinityForObject(Type type, bool hasEventTarget) => !hasEventTarget && typeof(View).IsAssignableFrom(type) ? 5 : 0;

		public IDisposable BindCommandToObject(ICommand command, object target, IObservable<object> commandParameter)
		{
			var view = (View)target;
			object parameter = null;
			void Update(object s, EventArgs e) => view.Enabled = command.CanExecute(parameter);
			void Click(object s, EventArgs e) { if (command.CanExecute(parameter)) command.Execute(parameter); }
			var sub = commandParameter.Subscribe(p => { parameter = p; Update(null, null); });
			view.Click += Click;
			command.CanExecuteChanged += Update;
			Update(null, null);
			return new CompositeDisposable(sub, Disposable.Create(() => { view.Click -= Click; command.CanExecuteChanged -= Update; }));
		}

		public IDisposable BindCommandToObject<TEventArgs>(ICommand command, object target, IObservable<object> commandParameter, string eventName) => Disposable.Empty;

		internal static void Register() => Splat.Locator.CurrentMutable.Register(() => new ViewCommandBinder(), typeof(ICreatesCommandBinding));
	}
}
