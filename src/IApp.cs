/*
 * Declares the application-wide contract. It exposes translation, available and current languages,
 * utilities, configuration, preferences, the current order and a back-button flag, plus an
 * asynchronous phone call that returns a bool.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

using CalveVia.Client.ViewModels;
using CalveVia.Client.Common;
using CalveVia.Client.OrderApi;

namespace CalveVia.Client
{
    public interface IApp
    {
        Translate.IEngine TranslateEngine { get; }

        IEnumerable<string> AvailableLanguages { get; }

        string CurrentLanguageCode { get; set; }

        IAppUtilities AppUtilities { get; }

        IConfiguration Configuration { get; }

        IPreferences Preferences { get; }

        Models.Order.Order Order { get; set; }

        bool HasBackButton { get; }

        Task<bool> CallPhone(string phoneNumber);
    }
}
