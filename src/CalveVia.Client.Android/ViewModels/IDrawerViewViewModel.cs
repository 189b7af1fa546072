using System;
using System.Reactive;

using CalveVia.Client.ViewModels.MainWindow;

namespace CalveVia.Client.ViewModels
{
    public interface IDraweredViewViewModel: IViewViewModel, IWindowViewModel
    {
        bool IsToolbarDrawerVisible { get; set; }

        DrawerViewModel DrawerViewModel { get; set; }

        IObservable<Unit> ToolbarCloseDrawer { get; }

        void ProduceToolbarCloseDrawer();
    }
}
