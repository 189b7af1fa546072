/*
 * Window contracts that hand back a result; SetWindowResult reports success together with a value,
 * which falls back to the result type's default.
 */
namespace CalveVia.Client.Views
{
    public interface IWindowForResult<TResult> : IWindowForResult
    {
        void SetWindowResult(bool isSuccess, TResult result = default);
    }

    public interface IWindowForResult : IWindow
    {
    }

    public interface IWindowForResult<TViewModel, TResult> : IWindowForResult<TResult>, IWindow<TViewModel> where TViewModel : class, CalveVia.Client.ViewModels.IWindowForResultViewModel<TResult>
    {
    }
}
