namespace GameUpdater {
    /// <summary>
    /// The updater's settings. The server's owner edits them before building.
    /// They are fields, not constants, so that tests can point the addresses at loopback.
    /// Every URL folder ends in "/"; every server address is "host:port".
    /// </summary>
    public static class Globals {
        public static string updaterName = "Game Updater";
        public static string currentVersion = "1";

        // language
        public static bool useLanguage = true;
        public static bool useAutoLanguage = true;
        public static bool defaultRussian = false;

        // window
        public static bool linkCreate = true;
        public static bool showPercent = true;
        public static bool useAnimation = true;
        public static int animCount = 1;
        public static int animDelay = 100;
        public static bool useFullUpdate = true;
        public static bool useOtherUpdate = true;

        // links of the add buttons; an empty one hides its button
        public static string addURL0 = "http://localhost/";
        public static string addURL1 = "";
        public static string addURL2 = "";
        public static string addURL3 = "";
        public static string addURL4 = "";
        public static string addURL5 = "";
        public static string addURL6 = "";
        public static string addURL7 = "";
        public static string addURL8 = "";
        public static string addURL9 = "";

        // the game
        public static bool useSingleFolder = true;
        public static string systemPathRUS = "system";
        public static string systemPathENG = "system";
        public static string gameEXE = "game.exe";
        public static string rusForIni = "Russian";
        public static string engForIni = "English";
        public static bool autoStart = false;
        public static int autoStartDelay = 5;

        // server status
        public static bool useAutorefresh = true;
        public static int autorefresInterval = 10;
        public static bool useLoginStatus = true;
        public static bool useGameStatus = true;
        public static bool useOnline = true;
        public static string loginServerAddr = "localhost:2106";
        public static string gameServerAddr = "localhost:7777";
        public static string txtOnlineURL = "http://localhost/online.txt";

        // self-update
        public static bool selfUpdate = false;
        public static bool selfArchive = false;
        public static string selfPassword = "";
        public static string txtVersionURL = "http://localhost/version.txt";
        public static string reserv_txtVersionURL = "http://localhost/reserv/version.txt";
        public static string updaterURL = "http://localhost/updater.exe";
        public static string reserv_updaterURL = "http://localhost/reserv/updater.exe";

        // game update
        public static bool useAutoUpdateOnStart = false;
        public static bool useReservUpdate = false;
        public static string fastUpdateURL = "http://localhost/fast/";
        public static string fullUpdateURL = "http://localhost/full/";
        public static string otherUpdateURL = "http://localhost/other/";
        public static string reserv_fastUpdateURL = "http://localhost/reserv/fast/";
        public static string reserv_fullUpdateURL = "http://localhost/reserv/full/";
        public static string reserv_otherUpdateURL = "http://localhost/reserv/other/";

        // files deleted before each update, under the game folder
        public static string[] eraseList = new string[0];
        // lower-case parts of paths that are neither checked nor fetched
        public static string[] softCheck = new string[0];
    }
}
