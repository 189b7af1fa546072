/*
 * Pushes a toolbar height into a point view's view model, both after the layout is inflated and
 * whenever the view model is replaced. Both entry points return early when the view has no
 * toolbar; the after-inflate path also waits for a view model, which receives the value.
 */
using System.Reactive.Linq;
using Android.OS;
using Android.Views;
using CalveVia.Client.ViewModels.Order;

namespace CalveVia.Client.Views.Order
{
    public static class IPointViewExtensions
    {
        public static void DefaultPointViewOnAfterInflate<TViewModel>(this IPointView<TViewModel> @this)
            where TViewModel: class, IPointViewViewModel
        {
            if(@this.Toolbar == null)
                return;
            if(@this.ViewModel != null)
                setViewModelToolbarHeight(@this);
        }
        
        public static void DefaultPointViewOnViewModelChanged<TViewModel>(this IPointView<TViewModel> @this, bool doInvokeBase = true)
            where TViewModel: class, IPointViewViewModel
        {
            if(doInvokeBase)
                @this.DefaultViewOnViewModelChanged(doInvokeBase);
            if(@this.Toolbar == null)
                return;
            setViewModelToolbarHeight(@this);
        }
        
        private static void setViewModelToolbarHeight<TViewModel>(IPointView<TViewModel> @this)
            where TViewModel: class, IPointViewViewModel
        {
            // Fallback order is toolbar height, then the support action bar height when the view
            // is an AppCompat activity, then the toolbar's minimum height; zero counts as missing,
            // since views report 0 before layout.
            var height = @this.Toolbar?.Height;
            if(height == null || height <= 0)
                height = (@this as Android.Support.V7.App.AppCompatActivity)?.SupportActionBar?.Height;
            if(height == null || height <= 0)
                height = @this.Toolbar?.MinimumHeight;
            @this.ViewModel.ToolbarHeight = height;
        }
    }

    public interface IPointView<TViewModel> : IView<TViewModel>
        where TViewModel: class, IPointViewViewModel
    {
    }
}
