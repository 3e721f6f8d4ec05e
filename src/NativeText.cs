/*
 * Message box texts for dialogs shown before the web page exists, in Russian when the UI culture
 * name starts with "ru" and in English otherwise.
 */
using System;
using System.Globalization;

namespace Talnenor.Launcher
{
    static class NativeText
    {
        public const string Title = "Launcher";

        /// <summary>
        /// Checks only the culture name prefix, ignoring case: "ru-RU" gives Russian, while "uk-UA"
        /// or an empty invariant name gives English.
        /// </summary>
        static bool Ru
        {
            get { return CultureInfo.CurrentUICulture.Name.StartsWith("ru", StringComparison.OrdinalIgnoreCase); }
        }

        public static string ReadOnlyFolder
        {
            get
            {
                return Ru
                    ? "Нет прав на запись в папку лаунчера.\nПереместите Launcher.exe в другую папку, например C:\\Games\\Lineage2."
                    : "The launcher folder is not writable.\nMove Launcher.exe to another folder, e.g. C:\\Games\\Lineage2.";
            }
        }

        public static string NoWebView2
        {
            get
            {
                return Ru
                    ? "Не найден Microsoft Edge WebView2 Runtime.\nОткрыть страницу загрузки?"
                    : "Microsoft Edge WebView2 Runtime is missing.\nOpen the download page?";
            }
        }
    }
}
