/*
 * Keeps one flag that chooses between two parallel message tables, English and Russian, so
 * GetVariable(n) returns the n-th message in the current language and the two Visibility helpers
 * show one set of controls while hiding the other. The static constructor sets the flag from the
 * Language key of the updater's own ini file before any member is first used. SetRUS and SetENG
 * change the flag later and, when asked, write the choice back to that file.
 */
using System.Windows;

namespace GameUpdater {
    /// <summary>
    /// The current language of the window and its messages.
    /// </summary>
    public static class UILanguage {
        private static bool _rus;

        /// <summary>
        /// Eng and Rus must keep the same length and order, because GetVariable indexes both with
        /// the same number; index 9 is the finished-update message the tests compare against.
        /// </summary>
        private static readonly string[] Eng = {
            "Ready",
            "Update cancelled",
            "The game starts in %S s",
            "Starting the game",
            "Updating the updater",
            "Updater check failed",
            "Update error",
            "Checking %S",
            "Downloading %S",
            "Update complete",
            "Current file",
            "Total",
            "Create a shortcut on the desktop?"
        };

        private static readonly string[] Rus = {
            "Готово",
            "Обновление отменено",
            "Игра запустится через %S с",
            "Запуск игры",
            "Обновление программы обновления",
            "Ошибка проверки программы обновления",
            "Ошибка обновления",
            "Проверка %S",
            "Загрузка %S",
            "Обновление завершено",
            "Текущий файл",
            "Всего",
            "Создать ярлык на рабочем столе?"
        };

        static UILanguage() {
            // Contains on the lower-cased value means "Russian" and "RUSSIAN" both select Russian;
            // a missing file or key gives "", which matches neither and leaves _rus false, so
            // English is shown. Passing false keeps the constructor from rewriting the file it has
            // just read.
            var language = IniFiles.GetValue("L2Updater", "Language", "", IniFiles.GetUpdaterConfigName()).ToLower();
            if (language.Contains("russian")) SetRUS(false);
            else if (language.Contains("english")) SetENG(false);
        }

        /// <summary>
        /// Switches to Russian; with save, the choice goes into the updater config.
        /// </summary>
        public static void SetRUS(bool save) {
            _rus = true;
            if (save) IniFiles.SetValue("L2Updater", "Language", "Russian", IniFiles.GetUpdaterConfigName());
        }

        public static void SetENG(bool save) {
            _rus = false;
            if (save) IniFiles.SetValue("L2Updater", "Language", "English", IniFiles.GetUpdaterConfigName());
        }

        public static bool isRUS() {
            return _rus;
        }

        public static Visibility isEngUI() {
            return _rus ? Visibility.Hidden : Visibility.Visible;
        }

        public static Visibility isRusUI() {
            return _rus ? Visibility.Visible : Visibility.Hidden;
        }

        public static string GetVariable(int n) {
            // Both tables have 13 entries, so n must be 0 to 12 or the array access throws.
            return (_rus ? Rus : Eng)[n];
        }
    }
}
