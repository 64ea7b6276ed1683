/*
 * Supplies fixed settings from which the launcher builds its install paths, log targets and update
 * URL; the directory properties are recomputed on every read from the current user's roaming
 * application data folder.
 */
namespace welrilin.launcher
{
    using System;

    internal class LaunchConfig
    {
        private const string PRODUCT_DIR = "Enterprise";
        private const string UPDATE_URL_BASE = "https://welrilin-files.example/ep2cli/";
        private const string RELEASE_TYPE_BASE = "RELEASE-BUILD";

        public static string LOG_PATH { get { return System.IO.Path.Combine(APP_BASE_DIR, "db", "ep2log-local_20171208.db3"); } }

        public static string LOGSERVER_URL { get { return "http://log01.example/EP2LogServer/store.php"; } }

        public static string UPDATE_URL { get { return UPDATE_URL_BASE; } }


        /// <summary>
        /// Joins the roaming application data folder with a fixed subfolder and PRODUCT_DIR; the
        /// caller combines the app folder, bin folder and version file beneath it.
        /// </summary>
        public static string APP_BASE_DIR { get { return System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "EllaFen", PRODUCT_DIR); } }
        public static string APP_DIR_NAME { get { return "app"; } }
        public static string VERSION_FILE_NAME { get { return "version.dat"; } }

        public static string BIN_DIR_NAME { get { return "bin"; } }
        public static string BIN_NAME { get { return "Enterprise.exe"; } }

        public static string RELEASE_TYPE { get { return RELEASE_TYPE_BASE; } }

        public static string U_VERSION = "1.0.0.0";

        public static bool FORCE_UPDATE = false;
    }
}
