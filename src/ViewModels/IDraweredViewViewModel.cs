using System;
using System.Reactive;


namespace CalveVia.Client.ViewModels
{
    /// <summary>
    /// Extends view and window view models with a toolbar drawer: its visibility, its view model,
    /// and a close signal plus its trigger.
    /// </summary>
    public interface IDraweredViewViewModel: IViewViewModel, IWindowViewModel
    {
        bool IsToolbarDrawerVisible { get; set; }

        DrawerViewModel DrawerViewModel { get; set; }

        IObservable<Unit> ToolbarCloseDrawer { get; }

        void ProduceToolbarCloseDrawer();
    }
}
