using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using DSASharedCore.Controllers.Computer;
using DSASharedCore.Models;

namespace DSASharedCore.Controllers
{
    /// <summary>
    /// Maps the page's language and the language setting to cultures.
    /// </summary>
    public class LocalizationController
    {
        private static readonly LocalizationController _instance = new LocalizationController();

        private static readonly Dictionary<UserLanguage, string> _cultures = new Dictionary<UserLanguage, string>
        {
            { UserLanguage.en, "en-US" },
            { UserLanguage.fr, "fr-FR" },
            { UserLanguage.de, "de-DE" },
            { UserLanguage.es, "es-ES" },
            { UserLanguage.it, "it-IT" },
            { UserLanguage.pt_br, "pt-BR" },
            { UserLanguage.ko, "ko-KR" },
            { UserLanguage.ja, "ja-JP" },
            { UserLanguage.ru, "ru-RU" },
            { UserLanguage.zh_cn, "zh-CN" },
            { UserLanguage.zh_tw, "zh-TW" }
        };

        private LocalizationController()
        {
        }

        public static LocalizationController GetInstance() => _instance;

        /// <summary>
        /// The page's language and country, e.g. "pt" and "br" give pt_br, "de" and "at" give de; an unknown language gives en.
        /// </summary>
        public UserLanguage GetUserLanguageFromUriPath(string language, string country)
        {
            var name = (language ?? "").Trim().ToLowerInvariant();
            var names = Enum.GetNames(typeof(UserLanguage));
            var withCountry = name + "_" + (country ?? "").Trim().ToLowerInvariant();
            if (Array.IndexOf(names, withCountry) >= 0)
            {
                return (UserLanguage)Enum.Parse(typeof(UserLanguage), withCountry);
            }
            if (name == "pt" || name == "zh")
            {
                return name == "pt" ? UserLanguage.pt_br : UserLanguage.zh_cn;
            }
            return Array.IndexOf(names, name) >= 0 ? (UserLanguage)Enum.Parse(typeof(UserLanguage), name) : UserLanguage.en;
        }

        public CultureInfo GetCulture(UserLanguage userLanguage) => CultureInfo.GetCultureInfo(_cultures[userLanguage]);

        public void SetThreadCulture(UserLanguage userLanguage)
        {
            Thread.CurrentThread.CurrentCulture = GetCulture(userLanguage);
            Thread.CurrentThread.CurrentUICulture = GetCulture(userLanguage);
        }

        /// <summary>
        /// The culture's long date pattern without the day of the week, e.g. "MMMM d, yyyy" for en-US.
        /// </summary>
        public string CleanLongDatePattern(UserLanguage userLanguage)
        {
            var pattern = GetCulture(userLanguage).DateTimeFormat.LongDatePattern;
            return pattern.Replace("dddd", "").Trim(' ', ',', '.');
        }

        /// <summary>
        /// The culture name of a language setting; unset (or unknown) gives the fallback culture.
        /// </summary>
        public string GetCultureFromLanguageSetting(LanguageSetting languageSetting, string fallbackCulture)
        {
            if (Enum.TryParse(languageSetting.ToString(), out UserLanguage userLanguage))
            {
                return _cultures[userLanguage];
            }
            return fallbackCulture;
        }

        /// <summary>
        /// The culture the user chose in the settings, or the system's.
        /// </summary>
        public CultureInfo GetCurrentCulture()
        {
            var fallback = CultureInfo.CurrentUICulture.Name;
            try
            {
                return CultureInfo.GetCultureInfo(GetCultureFromLanguageSetting(new SettingsReadController().GetLanguageSetting(), fallback));
            }
            catch (Exception ex)
            {
                DsaSharedCore.Logging.TraceError(ex, GetType());
                return CultureInfo.CurrentUICulture;
            }
        }
    }
}
