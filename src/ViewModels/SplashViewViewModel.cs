/*
 * View model for the splash view; it adds nothing to its base.
 */
namespace CalveVia.Client.ViewModels
{
    public class SplashViewViewModel : BaseViewViewModel
    {
    }
}
