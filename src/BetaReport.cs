/*
 * Builds and saves a JSON diagnostic report of a launch. The report covers the environment, the
 * installation's own report, a capped and token-filtered view of the enabled mods, and the session
 * records. Save wraps the installation in a list and passes it, together with the JSON from
 * Create, to InstallReport.SaveContent. HasFreshLoader checks the tail of a loader log for
 * evidence that the loader ran after a given time. BetaSession is a mutable record whose public
 * field names become the JSON keys of the session and startup objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace BelvoTix {
    internal static class BetaReport {
        internal static string Create(GameInstall installation, IEnumerable<ModInfo> mods, BetaSession session) { return Create(installation, mods, session, null); }
        internal static string Create(GameInstall installation, IEnumerable<ModInfo> mods, BetaSession session, BetaSession startup) {
            var serializer = new JavaScriptSerializer { MaxJsonLength = 4000000 };
            var data = new {
                copyright = "Copyright (c) 2026 Northwind Games. All rights reserved.",
                schemaVersion = 1,
                launcherVersion = "2.1.7",
                channel = "stable",
                createdUtc = DateTime.UtcNow.ToString("o"),
                environment = new { osPlatform = Environment.OSVersion.Platform.ToString(), osVersion = Environment.OSVersion.Version.ToString(), is64BitOperatingSystem = Environment.Is64BitOperatingSystem, is64BitProcess = Environment.Is64BitProcess },
                privacy = "No saves, raw logs, account identifiers, authentication data or absolute installation paths. No automatic upload.",
                installation = installation == null ? null : serializer.DeserializeObject(installation.Report(true)),
                selectedMods = mods.Where(m => m != null && m.Enabled).Take(256).Select(m => new {
                    id = Token(m.Id), version = Token(m.Version), type = Token(m.Type), native = m.HasNative, manifestSchema = m.SchemaVersion,
                    hasRequiredSteamBuildRange = m.Game != null && ((!string.IsNullOrEmpty(m.Game.MinBuild) || !string.IsNullOrEmpty(m.Game.MaxBuild)) || m.Game.Editions.Any(e => e.Store == "steam" && (!string.IsNullOrEmpty(e.MinBuild) || !string.IsNullOrEmpty(e.MaxBuild)))),
                    editionProfiles = m.Game == null ? (object)new object[0] : m.Game.Editions.Take(3).Select(e => new {
                        store = Token(e.Store), packageName = Token(e.PackageName), steamAppId = Token(e.SteamAppId), supportedBuilds = e.SupportedBuilds.Take(512).Select(Token).ToArray(), supportedVersions = e.SupportedVersions.Take(512).Select(Token).ToArray(),
                        minBuild = Token(e.MinBuild), maxBuild = Token(e.MaxBuild), minVersion = Token(e.MinVersion), maxVersion = Token(e.MaxVersion), runtimeChecked = e.RuntimeChecked
                    }).ToArray()
                }).ToArray(),
                session,
                startup,
                scope = "Process and loader observations only. Gameplay, multiplayer, saves and edition-specific mod behavior require separate testing.",
            };
            return serializer.Serialize(data);
        }
        /// <summary>
        /// Keeps a value only if it is non-null, at most 128 characters long and made only of
        /// letters, digits, '_', '.', '+' and '-'. Anything else becomes "unreported". For example,
        /// "1.4.2" is kept, while a value with a space or a backslash is replaced.
        /// </summary>
        private static string Token(string value) {
            return value != null && value.Length <= 128 && Regex.IsMatch(value, @"\A[A-Za-z0-9_.+-]+\z") ? value : "unreported";
        }
        internal static string Save(string path, GameInstall installation, IEnumerable<ModInfo> mods, BetaSession session) { return Save(path, installation, mods, session, null); }
        internal static string Save(string path, GameInstall installation, IEnumerable<ModInfo> mods, BetaSession session, BetaSession startup) {
            var installs = new List<GameInstall>(); if (installation != null) installs.Add(installation);
            return InstallReport.SaveContent(path, installs, Create(installation, mods, session, startup));
        }
        /// <summary>
        /// Returns false when the log is missing or was last written before since. Otherwise it
        /// reports whether the UE4SS name or a mod start line appears in the text, and sets
        /// startedMods for the mod start lines alone.
        /// </summary>
        internal static bool HasFreshLoader(string path, DateTime since, out bool startedMods) {
            startedMods = false;
            try {
                if (!File.Exists(path) || File.GetLastWriteTimeUtc(path) < since) return false;
                // Sharing ReadWrite and Delete allows the log to be read while another process
                // still holds it open for writing.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                    // Only the last 1 MiB is read, so a large log costs at most 1048576 bytes, and
                    // the first character read may be cut in half.
                    if (stream.Length > 1048576L) stream.Seek(-1048576L, SeekOrigin.End);
                    using (var reader = new StreamReader(stream)) {
                        string text = reader.ReadToEnd();
                        startedMods = text.Contains("Starting Lua mod") || text.Contains("Starting C++ mod");
                        return text.Contains("UE4SS") || startedMods;
                    }
                }
            } catch (IOException) { return false; } catch (UnauthorizedAccessException) { return false; }
        }
    }
    internal sealed class BetaSession {
        public string startedUtc, completedUtc, store, packageVersion, errorType;
        public bool withoutMods, processStarted, shippingProcessSeen, freshLoaderLog, modsStarted, restorationComplete;
        public int requestedMods, preparedMods, skippedMods;
        public string recoveryCode, recoveryStage;
        public int errorCode;
        public int? nativeErrorCode, gameExitCode;
        public bool directGameExitObserved;
        private string route;
        public string phase = "not-started";
        public string outcome = "not-started";
        /// <summary>
        /// Accepts null or one of the three listed route names, and throws on anything else.
        /// </summary>
        public string launchRoute { get { return route; } set { if (value != null && value != "direct-shipping" && value != "direct-bootstrap" && value != "registered-activation") throw new ArgumentException("Unknown launch route.", "value"); route = value; } }
        /// <summary>
        /// Marks the session as failed and records the exception's type name and HResult. It then
        /// scans the exception and up to seven inner exceptions, so a deeper native error code or
        /// recovery code and stage overwrite any found higher up the chain.
        /// </summary>
        internal void Fail(Exception error) {
            if (error == null) throw new ArgumentNullException("error");
            outcome = "failed"; errorType = error.GetType().Name; errorCode = error.HResult; nativeErrorCode = null; recoveryCode = recoveryStage = null;
            Exception current = error; for (int i = 0; current != null && i < 8; i++, current = current.InnerException) { var native = current as System.ComponentModel.Win32Exception; if (native != null) nativeErrorCode = native.NativeErrorCode; var recovery = current as RecoveryException; if (recovery != null) { recoveryCode = recovery.Code; recoveryStage = recovery.Stage; } }
        }
    }
}
