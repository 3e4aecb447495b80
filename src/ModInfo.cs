/*
 * Plain data classes describe a mod: its identity and metadata, the game builds and editions it
 * targets, an optional Nexus link, its dependency and ordering rules, and per-setting descriptors.
 * The two Copy methods build detached copies for callers that need them. Each list is rebuilt, so
 * adding to or removing from a copy's lists leaves the source untouched. A null list in the source
 * becomes an empty list in the copy.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace BelvoTix
{
    internal sealed class ModGame
    {
        public string SteamAppId = "1172710";
        public List<string> SupportedBuilds = new List<string>();
        public string MinBuild = "";
        public string MaxBuild = "";
        public List<ModEdition> Editions = new List<ModEdition>();

        /// <summary>
        /// Builds a new game record whose lists are independent of this one; a null SupportedBuilds
        /// or Editions list yields an empty list instead of an exception.
        /// </summary>
        internal ModGame Copy()
        {
            var game = new ModGame
            {
                SteamAppId = SteamAppId,
                MinBuild = MinBuild,
                MaxBuild = MaxBuild,
                SupportedBuilds = new List<string>(SupportedBuilds ?? new List<string>())
            };
            // Null editions are dropped, so a source with three editions, one of them null, copies
            // to two; each remaining edition is copied through its own Copy.
            foreach (var edition in Editions ?? new List<ModEdition>()) if (edition != null) game.Editions.Add(edition.Copy());
            return game;
        }
    }

    internal sealed class ModInfo
    {
        public int SchemaVersion = 1;
        public string Id = "";
        public string Name = "";
        public string Version = "";
        public string Author = "";
        public string Description = "";
        public string EconomyMode = "saved";
        public ModNexus Nexus;
        public string Type = "unknown";
        public string Folder = "";
        public string FolderName = "";
        public bool Enabled;
        public bool HasUe4ss, HasNative, HasPaks;
        public string Error = "";
        public List<string> Notices = new List<string>();
        public List<ModRequirement> Requires = new List<ModRequirement>();
        public List<string> LoadAfter = new List<string>();
        public List<string> LoadBefore = new List<string>();
        public List<string> Conflicts = new List<string>();
        public ModGame Game;

        /// <summary>
        /// Strings are shared because they are immutable, while lists, Nexus and Game are rebuilt,
        /// so editing the copy's collections or nested objects does not reach the original.
        /// </summary>
        internal ModInfo Copy()
        {
            var copy = new ModInfo
            {
                SchemaVersion = SchemaVersion,
                Id = Id,
                Name = Name,
                Version = Version,
                Author = Author,
                Description = Description,
                EconomyMode = EconomyMode,
                Nexus = Nexus == null ? null : new ModNexus
                {
                    gameDomain = Nexus.gameDomain,
                    modId = Nexus.modId,
                    fileId = Nexus.fileId,
                    channel = Nexus.channel
                },
                Type = Type,
                Folder = Folder,
                FolderName = FolderName,
                Enabled = Enabled,
                HasUe4ss = HasUe4ss,
                HasNative = HasNative,
                HasPaks = HasPaks,
                Error = Error,
                Notices = new List<string>(Notices ?? new List<string>()),
                LoadAfter = new List<string>(LoadAfter ?? new List<string>()),
                LoadBefore = new List<string>(LoadBefore ?? new List<string>()),
                Conflicts = new List<string>(Conflicts ?? new List<string>()),
                Game = Game == null ? null : Game.Copy()
            };
            // Unlike editions in ModGame.Copy, null requirements are kept as null entries, so the
            // copied list has the same count and order as the source.
            foreach (var requirement in Requires ?? new List<ModRequirement>()) copy.Requires.Add(requirement == null ? null : new ModRequirement
            {
                Id = requirement.Id,
                Version = requirement.Version,
                MinVersion = requirement.MinVersion,
                MaxVersion = requirement.MaxVersion,
                Optional = requirement.Optional
            });
            return copy;
        }
    }

    internal sealed class ModNexus
    {
        public string gameDomain = "duneawakening";
        public int modId;
        public int fileId;
        public string channel = "stable";
    }

    internal sealed class ModNexusReceipt
    {
        public string gameDomain, channel, version, sha256, md5, downloadedUtc, downloadMethod;
        public int modId, fileId;
        public long userId, bytes;
        public bool nexusHistoryVerified;
    }

    /// <summary>
    /// Constraint strings start empty rather than null, and Optional defaults to false, so a
    /// requirement is mandatory unless set otherwise.
    /// </summary>
    internal sealed class ModRequirement
    {
        public string Id = "";
        public string MinVersion = "";
        public string MaxVersion = "";
        public string Version = "";
        public bool Optional;
    }

    internal sealed class ModSetting
    {
        internal string Id;
        internal string Section, Key, Label, Description, Group, Type, Apply;
        internal decimal Min, Max, Step;
        internal object Value;
        internal string[] Choices;
        /// <summary>
        /// Starts at -1, which no zero-based line index takes, so an unset value can't be read as
        /// the first line.
        /// </summary>
        internal int Line = -1;
        internal string Prefix;
        internal string Suffix;
        internal bool BooleanDigits;
        internal char Quote;
    }
}
