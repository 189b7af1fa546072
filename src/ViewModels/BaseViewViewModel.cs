/*
 * Base view models for full-screen views. They provide activation support, a per-window disposable
 * bag released when the window closes, navigation to other views and an optional result stream. A
 * drawer-hosting variant creates its own DrawerViewModel and can signal the toolbar to close the
 * drawer.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using CalveVia.Client.Views;
using ReactiveUI;

namespace CalveVia.Client.ViewModels
{
    public interface IViewViewModel : IWindowViewModel
    {
    }

    public interface IViewForResultViewModel<TResult> : IViewViewModel, IWindowForResultViewModel<TResult>
    {
    }

    public abstract class BaseViewViewModel : BaseWindowViewModel, IViewViewModel, ISupportsActivation
    {
        private CompositeDisposable mainDisposable;

        public ViewModelActivator Activator { get; protected set; } = new ViewModelActivator();

        /// <summary>
        /// Created on first access, so after OnWindowClosed nulls it, a later access starts a fresh
        /// bag instead of adding to a disposed one.
        /// </summary>
        protected CompositeDisposable MainDisposable => mainDisposable ?? (mainDisposable = new CompositeDisposable());

        public void ShowView<TView, TViewModel>(TViewModel viewModel, bool showAsTopView = false) where TView : BaseView<TViewModel> where TViewModel : class, IViewViewModel
            => Views.Utilities.ShowView<TView, TViewModel>(viewModel, showAsTopView);

        public override void OnWindowClosed()
        {
            base.OnWindowClosed();
            // Disposes every subscription registered through MainDisposable for this window, after
            // the base handler has run.
            mainDisposable?.Dispose();
            mainDisposable = null;
        }
    }

    public abstract class BaseViewForResultViewModel<TResult> : BaseViewViewModel, IViewForResultViewModel<TResult>
    {
        protected readonly Subject<(bool, TResult)> _result = new Subject<(bool, TResult)>();

        public IObservable<(bool, TResult)> Result => _result.AsObservable();
    }

    public abstract class BaseDraweredViewViewModel : BaseViewViewModel, IDraweredViewViewModel
    {
        private readonly Subject<Unit> _toolbarCloseDrawer = new Subject<Unit>();

        private bool isToolbarDrawerVisible;
        public bool IsToolbarDrawerVisible
        {
            get => isToolbarDrawerVisible;
            set => this.RaiseAndSetIfChanged(ref isToolbarDrawerVisible, value);
        }

        private DrawerViewModel drawerViewModel;
        public DrawerViewModel DrawerViewModel
        {
            get => drawerViewModel;
            set
            {
                this.RaiseAndSetIfChanged(ref drawerViewModel, value);
                // Runs after RaiseAndSetIfChanged even when the value did not change, so overrides
                // are called on every assignment.
                onDrawerViewModelChanged();
            }
        }

        public IObservable<Unit> ToolbarCloseDrawer => _toolbarCloseDrawer.AsObservable();

        protected BaseDraweredViewViewModel()
        {
            // Assigned through the property, so onDrawerViewModelChanged fires from this base
            // constructor, before a derived class's constructor body has run.
            DrawerViewModel = new DrawerViewModel(this);
        }

        /// <summary>
        /// Pushes one signal to every current ToolbarCloseDrawer subscriber.
        /// </summary>
        public void ProduceToolbarCloseDrawer() => _toolbarCloseDrawer.OnNext(Unit.Default);

        protected virtual void onDrawerViewModelChanged()
        {
        }
    }
}
