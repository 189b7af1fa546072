/*
 * Two modes for showing old orders: saved ones or history.
 */
namespace CalveVia.Client.Views
{
    public enum MainViewOldOrderMode
    {
        Saved,
        History
    }
}
