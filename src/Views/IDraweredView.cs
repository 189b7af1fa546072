/*
 * Extends the view contract with a navigation drawer: the support DrawerLayout, its
 * ActionBarDrawerToggle, a Drawer object and a flag for whether the toolbar drawer is visible.
 */
using Android.Support.V4.Widget;
using Android.Support.V7.App;
using ua.com.calvevia.online.ui;

namespace CalveVia.Client.Views
{
    public interface IDraweredView : IView
    {
        DrawerLayout DrawerLayout { get; set; }

        ActionBarDrawerToggle DrawerToggle { get; set; }

        Drawer Drawer { get; set; }

        bool IsToolbarDrawerVisible { get; set; }
    }

    public interface IDraweredView<TViewModel> : IDraweredView, IView<TViewModel> where TViewModel : class, CalveVia.Client.ViewModels.IDraweredViewViewModel
    {
    }
}
