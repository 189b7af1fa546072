namespace CalveVia.Client.Views
{
    public interface IWindowForResult<TResult> : IWindowForResult
    {
        void SetWindowResult(bool isSuccess, TResult result = default);
    }
}
