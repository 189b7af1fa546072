/*
 * Base for ReactiveUI dialog fragments bound to a dialog view model. The constructor stores the
 * view model and calls onViewModelChanged for each non-null value it takes. OnCreateView inflates
 * the layout given by InflateResourceId, picks up an optional toolbar and registers
 * OnWhenActivated for activation. Show adds the fragment under Tag with a commit that tolerates
 * saved state, and OnDestroy disposes MainDisposable and notifies the view model.
 * BaseDialogForResult adds a task that completes with the dialog's result, or with failure when
 * the dialog is dismissed or cannot be shown.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using ua.com.calvevia.online;
using ua.com.calvevia.online.ui;
using CalveVia.Client.ViewModels;
using ReactiveUI;
using Android.Support.V4.App;
using Android.Support.V7.App;
using ReactiveUI.AndroidSupport;
using Android.Graphics.Drawables;
using Android.Support.V7.Widget;
using CalveVia.Client.Common;

namespace CalveVia.Client.Views
{
    public abstract class BaseDialog<TViewModel> : ReactiveDialogFragment<TViewModel>, IDialog<TViewModel>
        where TViewModel : class, IDialogViewModel
    {
        /// <summary>
        /// Created lazily on first access, then disposed and cleared in OnDestroy. Any access after
        /// destruction therefore gets a fresh container.
        /// </summary>
        private CompositeDisposable mainDisposable;
        public CompositeDisposable MainDisposable
        {
            get
            {
                if (mainDisposable == null)
                    mainDisposable = new CompositeDisposable();
                return mainDisposable;
            }
        }

        /// <summary>
        /// тэг (а не идентификатор) уже созданного диалога
        /// </summary>
        protected abstract string Tag { get; }

        protected abstract int InflateResourceId { get; }

        /// <summary>
        /// Read only in OnCreateDialog, so a change made after the dialog exists has no effect on
        /// it.
        /// </summary>
        public bool CanceledOnTouchOutside { get; set; } = true;

        public BaseDialog(TViewModel viewModel)
        {
            Cancelable = true;
            ViewModel = viewModel;

            // WhenAnyValue emits the current value on subscription, so a non-null view model
            // passed in triggers onViewModelChanged here. That call runs inside the base
            // constructor, before any derived constructor body, which matters for overrides.
            this.WhenAnyValue(x => x.ViewModel)
                .Where(x => x != null)
                .Subscribe(x =>
                {
                    onViewModelChanged();
                });
        }

        protected virtual void onViewModelChanged()
        {
            this.DefaultDialogOnViewModelChanged(true);
        }

        #region IWindow

        public Android.Support.V7.Widget.Toolbar Toolbar { get; private set; }

        public Context WindowContext => this.Context;

        #endregion

        public override Android.Views.View OnCreateView(Android.Views.LayoutInflater inflater, Android.Views.ViewGroup container, Android.OS.Bundle savedInstanceState)
        {
            return onCreateInflate(inflater, container, this.InflateResourceId);
        }

        protected virtual void OnAfterInflate(Android.Views.LayoutInflater inflater, Android.Views.View view)
        {
        }

        private Android.Views.View onCreateInflate(Android.Views.LayoutInflater inflater, Android.Views.ViewGroup container, int resourceId)
        {
            // attachToRoot is false because the fragment manager attaches the returned view
            // itself.
            var v = inflater.Inflate(resourceId, container, false);

            //ищем Toolbar
            Toolbar = v.FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbar);
            // Toolbar stays null when the layout has no view with Resource.Id.toolbar, and then
            // auto-sizing is skipped.
            if (Toolbar != null)
                this.UpdateToolbarTextViewAutoSize();

            OnAfterInflate(inflater, v);

            // The activation block is registered each time the view is created, after
            // OnAfterInflate has run.
            this.WhenActivated(OnWhenActivated);

            return v;
        }

        #region IWindow

        /// <summary>
        /// обработчик нажатия на кнопку отмены
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void onToolbarNavigationClicked(object sender, Android.Support.V7.Widget.Toolbar.NavigationClickEventArgs e)
        {
            CloseWindow();
        }

        public string ToolbarTitle
        {
            get => this.GetToolbarTitle();
            set => this.SetToolbarTitle(value);
        }

        public string ToolbarSubtitle
        {
            get => this.GetToolbarSubtitle();
            set => this.SetToolbarSubtitle(value);
        }

        public Drawable ToolbarLogo
        {
            get => this.GetToolbarLogo();
            set => this.SetToolbarLogo(value);
        }

        public int? ToolbarLogoResource
        {
            get => null;
            set => this.SetToolbarLogoResource<TViewModel>(value);
        }

        /// <summary>
        /// Настройка цвета текста Toolbar,
        /// </summary>
        public CalveVia.Client.Common.Color ToolbarTextColor
        {
            get => null;
            set
            {
            }
        }

        private bool isToolbarBackButtonVisible;
        public bool IsToolbarBackButtonVisible
        {
            get => isToolbarBackButtonVisible;
            set
            {
                // The field and the navigation handler change only when
                // SetToolbarBackButtonVisible returns true. While the handler is attached, the
                // toolbar's navigation click closes the dialog through CloseWindow.
                if (this.SetToolbarBackButtonVisible<TViewModel>(value))
                {
                    isToolbarBackButtonVisible = value;
                    if (isToolbarBackButtonVisible)
                        Toolbar.NavigationClick += onToolbarNavigationClicked;
                    else
                        Toolbar.NavigationClick -= onToolbarNavigationClicked;
                }
            }
        }

        #endregion

        #region IDialog

        /// <summary>
        /// Override to build your own custom Dialog container.  This is typically
        /// used to show a more customized user interface.
        ///
        /// This method is required to set the dialogs cancelable,  canceled on touch outside properties
        /// </summary>
        /// <param name="savedInstanceState">Saved instance state.</param>
        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            var dialog = base.OnCreateDialog(savedInstanceState);

            // Cancelable and CanceledOnTouchOutside are copied onto the dialog here because the
            // dialog object only exists from this point.
            dialog?.SetCancelable(Cancelable);
            dialog?.SetCanceledOnTouchOutside(this.CanceledOnTouchOutside);

            //убирает заголовок
            dialog?.RequestWindowFeature((int)Android.Views.WindowFeatures.NoTitle);

            return dialog;
        }

        public virtual bool Show()
        {
            // Returns false without showing anything when no AppCompatActivity can be reached from
            // the Context.
            var fragmentActivity = this.Context.GetObject<AppCompatActivity>();

            if (fragmentActivity == null)
                return false;

            Show(fragmentActivity.SupportFragmentManager, Tag);

            return true;
        }

        public override void Show(Android.Support.V4.App.FragmentManager manager, string tag)
        {
            Show(manager?.BeginTransaction(), tag);
        }

        public override int Show(Android.Support.V4.App.FragmentTransaction transaction, string tag)
        {
            // CommitAllowingStateLoss lets the dialog be shown even after the activity has saved
            // its state. A null transaction or manager gives -1 instead of a commit id.
            int? id = transaction?.Add(this, tag)?.CommitAllowingStateLoss();
            return id.HasValue ? id.Value : -1;
        }

        #endregion

        protected virtual void OnWhenActivated(CompositeDisposable disposables)
        {
            if (ViewModel == null)
                return;

            this.DefaultDialogOnWhenActivated(disposables, true);
        }

        #region IWindow

        /// <summary>
        /// закрытие окна
        /// </summary>
        /// <param name="isFact"></param>
        /// <param name="doExit"></param>
        public void CloseWindow(bool isFact = false, bool doExit = false)
        {
            // Neither flag is used. Dismissal always allows state loss, so closing still works
            // after the state is saved.
            this.DismissAllowingStateLoss();
        }

        #endregion


        public override void OnDestroy()
        {
            // Nulling the field after disposal means a later MainDisposable access builds a new
            // container instead of returning a disposed one.
            mainDisposable?.Dispose();
            mainDisposable = null;

            // The view model is told about the close before the base fragment is destroyed.
            ViewModel?.OnWindowClosed();

            base.OnDestroy();
        }

        public void ShowError(string text)
        {
            ua.com.calvevia.online.ui.Utilities.ShowError(this.Context.GetActivity(), text);
        }

        public void HideKeyboard()
        {
            ua.com.calvevia.online.ui.Utilities.HideKeyboard(this.Context.GetActivity());
        }
    }

    public abstract class BaseDialogForResult<TViewModel, TResult> : BaseDialog<TViewModel>, IDialogForResult<TViewModel, TResult>
        where TViewModel : class, IDialogForResultViewModel<TResult>
    {
        public BaseDialogForResult(TViewModel viewModel)
            : base(viewModel)
        {
        }

        /// <summary>
        /// The base bindings run first, then the result-specific ones. Both steps are skipped when
        /// there is no view model.
        /// </summary>
        protected override void OnWhenActivated(CompositeDisposable disposables)
        {
            base.OnWhenActivated(disposables);

            if (ViewModel == null)
                return;

            this.DefaultDialogForResultOnWhenActivated(disposables, false);
        }

        protected override void onViewModelChanged()
        {
            base.onViewModelChanged();
            this.DefaultDialogForResultOnViewModelChanged(false);
        }

        #region IDialogForResult

        /// <summary>
        /// Each call replaces tcs, so a task returned by an earlier call is no longer completed by
        /// SetWindowResult. If the dialog cannot be shown, the returned task is already completed
        /// as (false, default).
        /// </summary>
        public System.Threading.Tasks.Task<(bool IsSuccess, TResult Result)> ShowForResult()
        {
            tcs = new System.Threading.Tasks.TaskCompletionSource<(bool IsSuccess, TResult Result)>();
            if (!this.Show())
                SetWindowResult(false);
            return tcs.Task;
        }

        public void SetWindowResult(bool isSuccess, TResult result = default(TResult))
        {
            // TrySetResult keeps only the first result, so later calls are ignored. Before
            // ShowForResult has run, tcs is null and nothing happens.
            tcs?.TrySetResult((isSuccess, result));
        }

        private System.Threading.Tasks.TaskCompletionSource<(bool IsSuccess, TResult Result)> tcs;

        #endregion

        public override void OnDismiss(IDialogInterface dialog)
        {
            base.OnDismiss(dialog);
            // A dismissal without an earlier result completes the task as (false, default). After
            // a success has been set, this call changes nothing.
            SetWindowResult(false);
        }
    }
}
