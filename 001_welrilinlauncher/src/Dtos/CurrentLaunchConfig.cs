/*
 * Holds the paths, update URL and update mode the launcher works with; a server version ending in
 * one of the postfixes below raises the mode above NORMAL.
 */
namespace welrilin.launcher.Dtos
{
    public class CurrentLaunchConfig
    {
        /// <summary>
        /// Compared against the upper-cased version string, so a lower-case suffix matches too.
        /// </summary>
        public static string IMPORTANT_VER_POSTFIX { get { return "_I"; } }
        public static string CRITICAL_VER_POSTFIX { get { return "_C"; } }

        public string UpdateUrl { get; set; }
        public string AppBaseDir { get; set; }
        public string AppDir { get; set; }
        public string VersionFile { get; set; }
        public string BinDir { get; set; }
        public string BinName { get; set; }
        public string CurrentVersion { get; set; }
        public UpdateModeEnum UpdateMode { get; set; }

        public enum UpdateModeEnum
        {
            NORMAL, IMPORTANT, CRITICAL,
        }
    }
}
