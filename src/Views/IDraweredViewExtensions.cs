/*
 * Drawer support for activities that have a toolbar. It switches between an ActionBarDrawerToggle
 * and the toolbar back button, lets a back press close an open drawer, and keeps the drawer's view
 * model in step with the page view model's DrawerViewModel. The drawer layout and drawer are found
 * after inflation. Activation binds IsToolbarDrawerVisible one way from the view model and
 * subscribes to ToolbarCloseDrawer. The calling view owns the backing fields for drawer and
 * back-button visibility and passes them in by ref, together with its base back-button setter.
 */
using System;
using System.Reactive.Disposables;
using CalveVia.Client.Common;
using CalveVia.Client.ViewModels;
using Android.App;
using Android.Support.V4.Widget;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using ReactiveUI;
using ua.com.calvevia.online.ui;

namespace CalveVia.Client.Views
{
    public static class IDraweredViewExtensions
    {
        /// <summary>
        /// Nothing changes, not even the ref field, unless the toolbar, drawer layout and drawer
        /// all exist. Turning the toggle on hides the back button through the base setter and
        /// attaches the toggle to the drawer layout. Turning it off detaches the toggle and shows
        /// the back button again if the caller's stored back-button value is true.
        /// </summary>
        public static void SetToolbarDrawerVisible(this IDraweredView @this, bool value, ref bool isToolbarDrawerVisible, Action<bool> baseSetToolbarBackButtonVisibleFunction, bool toolbarBackButtonVisibleValue)
        {
            if (@this.IsToolbarDrawerVisible == value)
            {
                return;
            }

            var toolbar = @this.Toolbar;

            if (toolbar != null && @this.DrawerLayout != null && @this.Drawer != null)
            {
                isToolbarDrawerVisible = value;
                var callerView = @this as AppCompatActivity;
                callerView?.SupportActionBar?.SetDisplayHomeAsUpEnabled(isToolbarDrawerVisible);
                callerView?.SupportActionBar?.SetHomeButtonEnabled(isToolbarDrawerVisible);

                if (isToolbarDrawerVisible)
                {
                    baseSetToolbarBackButtonVisibleFunction(false);

                    if (@this.DrawerToggle == null)
                    {
                        // Created once and reused on later on/off switches. The same string
                        // resource is passed for both the open and the close description.
                        @this.DrawerToggle = new ActionBarDrawerToggle(@this as Activity, @this.DrawerLayout, @this.Toolbar, Resource.String.calvevia_string_open, Resource.String.calvevia_string_open);
                    }

                    @this.DrawerLayout.AddDrawerListener(@this.DrawerToggle);
                    // Called after attaching so the toggle's icon matches whether the drawer is
                    // currently open or closed.
                    @this.DrawerToggle.SyncState();
                }
                else
                {
                    @this.DrawerLayout.RemoveDrawerListener(@this.DrawerToggle);

                    if (toolbarBackButtonVisibleValue)
                    {
                        // Set through the property rather than the base setter, so the view's own
                        // back-button logic runs now that the drawer flag is off.
                        @this.IsToolbarBackButtonVisible = true;
                    }
                }

                // Redraws the toolbar after either branch, so the changed home-button state is
                // shown.
                toolbar.Invalidate();
            }
        }

        /// <summary>
        /// Every change is recorded in the caller's field, but the base setter only runs while the
        /// drawer toggle is off. SetToolbarDrawerVisible reads the stored value later. Example:
        /// with the drawer on, setting true stores true and shows nothing; turning the drawer off
        /// then sets the back button visible.
        /// </summary>
        public static void DefaultDraweredViewSetToolbarBackButtonVisible(this IDraweredView @this, bool value, Action<bool> baseSetToolbarBackButtonVisibleFunction, ref bool toolbarBackButtonVisibleValue)
        {
            if (@this.IsToolbarBackButtonVisible == value)
            {
                return;
            }

            if (!@this.IsToolbarDrawerVisible)
            {
                baseSetToolbarBackButtonVisibleFunction(value);
            }

            toolbarBackButtonVisibleValue = value;
        }

        /// <summary>
        /// Returns true only when the drawer was open and has been told to close. Returns false
        /// when a view is missing or the drawer is already closed.
        /// </summary>
        public static bool ToolbarCloseDrawer(this IDraweredView @this)
        {
            if (@this.DrawerLayout != null && @this.Drawer != null && @this.DrawerLayout.IsDrawerOpen(@this.Drawer))
            {
                @this.DrawerLayout.CloseDrawer(@this.Drawer);
                return true;
            }

            return false;
        }

        /// <summary>
        /// A true result tells the caller that the back press was used up by closing the drawer.
        /// </summary>
        public static bool DefaultDraweredViewOnBackPressed(this IDraweredView @this)
        {
            if (@this.ToolbarCloseDrawer())
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Cycles the drawer flag off and back on, so the setter logic runs again and rebuilds the
        /// toolbar state. Does nothing while the drawer toggle is off.
        /// </summary>
        public static void DefaultDraweredViewSetToolbarTextColor(this IDraweredView @this, Color value)
        {
            if (@this.IsToolbarDrawerVisible)
            {
                @this.IsToolbarDrawerVisible = false;
                @this.IsToolbarDrawerVisible = true;
            }
        }

        public static void DefaultDraweredViewOnWhenActivated<TViewModel>(this IDraweredView<TViewModel> @this, CompositeDisposable disposables, bool doInvokeBase = true)
            where TViewModel : class, IDraweredViewViewModel
        {
            if (doInvokeBase)
            {
                IViewExtensions.DefaultViewOnWhenActivated(@this, disposables, doInvokeBase);
            }

            // Both subscriptions end when the activation's disposables are disposed. Each
            // ToolbarCloseDrawer emission closes the drawer only if it is open.
            @this.OneWayBind(@this.ViewModel, x => x.IsToolbarDrawerVisible, x => x.IsToolbarDrawerVisible).DisposeWith(disposables);
            @this.ViewModel.ToolbarCloseDrawer.Subscribe(x => @this.ToolbarCloseDrawer()).DisposeWith(disposables);
        }

        public static void DefaultDraweredViewOnViewModelChanged<TViewModel>(this IDraweredView<TViewModel> @this, bool doInvokeBase = true)
            where TViewModel : class, IDraweredViewViewModel
        {
            if (doInvokeBase)
            {
                IViewExtensions.DefaultViewOnViewModelChanged(@this, doInvokeBase);
            }

            // With no view model, the drawer's view model is cleared instead of keeping the old
            // one.
            if (@this.ViewModel == null)
            {
                onDrawerViewModelChanged(@this, null);
                return;
            }

            // Tied to MainDisposable, not to an activation scope. WhenAnyValue also emits the
            // current value first, so the drawer is updated straight away.
            @this.ViewModel.WhenAnyValue(x => x.DrawerViewModel).Subscribe(x => onDrawerViewModelChanged(@this, x)).DisposeWith(@this.MainDisposable);
        }

        static void onDrawerViewModelChanged<TViewModel>(this IDraweredView<TViewModel> @this, DrawerViewModel viewModel)
            where TViewModel : class, IDraweredViewViewModel
        {
            // The drawer may not exist yet if the view model changes before inflation.
            // DefaultDraweredViewOnAfterInflate repeats the assignment once the drawer is found.
            if (@this.Drawer == null)
            {
                return;
            }

            @this.Drawer.ViewModel = viewModel;
        }

        public static void DefaultDraweredViewOnAfterInflate<TViewModel>(this IDraweredView<TViewModel> @this)
            where TViewModel : class, IDraweredViewViewModel
        {
            var activity = (@this as Activity);

            if (activity == null)
            {
                return;
            }

            // Drawer views are looked up only when a toolbar exists. Without a toolbar,
            // DrawerLayout and Drawer stay unset and SetToolbarDrawerVisible never does anything.
            if (@this.Toolbar != null)
            {
                @this.DrawerLayout = activity.FindViewById<DrawerLayout>(Resource.Id.drawer_view_content);
                @this.Drawer = activity.FindViewById<Drawer>(Resource.Id.drawer_view_drawer);

                if (@this.ViewModel != null)
                {
                    @this.onDrawerViewModelChanged(@this.ViewModel.DrawerViewModel);
                }
            }
        }
    }
}
