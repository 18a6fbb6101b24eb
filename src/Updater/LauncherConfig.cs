/*
 * Plain data holder for launcher settings, with public fields and no validation.
 */
namespace Updater
{
    public class LauncherConfig
    {
        public string Version;
        public string User;
        public string Repository;
        public string AppName;
        public string BaseUrl;
        public int MaxInstances;
        public string Title;
    }
}
