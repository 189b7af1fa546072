/*
 * Layers dialog interfaces over the window contracts, pairing each with a view-model type and, for
 * dialogs that return something, a result type.
 */
using System.Threading.Tasks;

namespace CalveVia.Client.Views
{
    public interface IDialogForResult<TResult> : IDialog, IWindowForResult<TResult>
    {
        /// <summary>
        /// The awaited pair's flag separates an unsuccessful outcome from a result that merely
        /// equals its default.
        /// </summary>
        Task<(bool IsSuccess, TResult Result)> ShowForResult();
    }

    public interface IDialog : IWindow
    {
    }

    public interface IDialog<TViewModel> : IDialog, IWindow<TViewModel> where TViewModel : class, CalveVia.Client.ViewModels.IDialogViewModel
    {
    }

    public interface IDialogForResult<TViewModel, TResult> : IDialogForResult<TResult>, IDialog<TViewModel>, IWindowForResult<TViewModel, TResult> where TViewModel : class, CalveVia.Client.ViewModels.IDialogForResultViewModel<TResult>
    {
    }
}
