/*
 * Plain data record with public fields and no methods; callers fill in its values directly.
 */
namespace BelvoTix
{
    // A build-version warning for one mod.
    internal sealed class ModBuildWarning
    {
        /// <summary>
        /// The only field with a preset value; the others stay null until assigned.
        /// </summary>
        public string Code = "game_build_unconfirmed";
        public string ModId;
        public string ModName;
        public string InstalledBuild;
        public string[] SupportedBuilds;
        public string Message;
        public string Store;
        public string VersionKind;
    }
}
