using System.Threading.Tasks;

namespace CalveVia.Client.Views
{
    public interface IDialogForResult<TResult> : IDialog, IWindowForResult<TResult>
    {
        Task<(bool IsSuccess, TResult Result)> ShowForResult();
    }
}
