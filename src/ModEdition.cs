/*
 * Holds one edition's settings: store, Steam app id, package name, build and version bounds,
 * supported build and version lists, and a runtime-checked flag.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Windows.Forms;

namespace BelvoTix
{
    internal sealed class ModEdition
    {
        /// <summary>
        /// String fields start empty and list fields start as empty lists, not null.
        /// </summary>
        public string Store = "";
        public string SteamAppId = "";
        public string PackageName = "";
        public string MinBuild = "";
        public string MaxBuild = "";
        public string MinVersion = "";
        public string MaxVersion = "";
        public bool RuntimeChecked = false;
        public List<string> SupportedBuilds = new List<string>();
        public List<string> SupportedVersions = new List<string>();

        /// <summary>
        /// Returns a duplicate with new lists, so adding to or removing from the copy's lists
        /// leaves this object unchanged; a null list becomes an empty one.
        /// </summary>
        internal ModEdition Copy()
        {
            return new ModEdition
            {
                Store = Store, SteamAppId = SteamAppId, PackageName = PackageName,
                MinBuild = MinBuild, MaxBuild = MaxBuild, MinVersion = MinVersion,
                MaxVersion = MaxVersion, RuntimeChecked = RuntimeChecked,
                SupportedBuilds = new List<string>(SupportedBuilds ?? new List<string>()),
                SupportedVersions = new List<string>(SupportedVersions ?? new List<string>())
            };
        }
    }
}
