/*
 * Finds and inspects installations of one game on Windows, whether a loose or Steam folder or a
 * Microsoft package described by MicrosoftGame.config, and works out what each layout allows.
 * Inspect climbs from a chosen path to the folder that holds install evidence. ReadMicrosoft or
 * ReadLoose then fills in the paths, FindShipping picks the shipping executable, and Capabilities
 * derives the launch, inspect and deploy flags from those paths. Discover gathers candidates from
 * Steam libraries and drive-level XboxGames folders, and MergeRegistrations joins them with
 * package registrations that ReadRegistrations gets from PowerShell and Registrations caches for
 * thirty seconds under a lock. Report turns one instance into JSON with install-relative paths,
 * optional SHA-256 hashes and PE import names.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Xml;

namespace BelvoTix {
/// <summary>
/// One candidate installation. Inspect, the Read methods and AttachRegistration fill its fields,
/// and Issues collects readable notes that Report emits as they are.
/// </summary>
sealed class GameInstall {
  /// <summary>
  /// Root is the folder where install evidence was found. The path fields hold absolute paths, and
  /// Report converts them back to Root-relative form.
  /// </summary>
  internal string Root, Platform, ShippingPath, BinPath, LaunchPath, SteamBuild,
                  PackageName, PackageVersion, Aumid, Alias, ExecutableId;
  /// <summary>
  /// Usable and the Can flags are set only by Capabilities, by AttachRegistration (CanLaunch) and
  /// by the failure branch of Inspect.
  /// </summary>
  internal bool RequiresSteam, Usable, CanLaunch, CanDeploy, CanInspect, Registered;
  /// <summary>
  /// Store holds "manual", "steam" or "microsoft", and other code compares against these exact
  /// strings.
  /// </summary>
  internal string Store = "manual";
  internal readonly List<string> Issues = new List<string>();
  /// <summary>
  /// Holds one anonymous record for every Executable element in the config, including entries that
  /// are later skipped, so that Report can list them all.
  /// </summary>
  private readonly List<object> DeclaredExecutables = new List<object>();
  /// <summary>
  /// One Start menu entry of a package. Id is the part of the app ID that follows the family name
  /// and '!'.
  /// </summary>
  internal sealed class RegisteredApp {
    internal string Id, DisplayName, Executable;
  }
  /// <summary>
  /// A package identity with up to four install locations and up to 32 apps, as accepted by
  /// ParseRegistrations.
  /// </summary>
  internal sealed class PackageRegistration {
    internal string Name, Family, Version;
    internal readonly List<string> Locations = new List<string>();
    internal readonly List<RegisteredApp> Apps = new List<RegisteredApp>();
  }
  /// <summary>
  /// Guards RegistrationCache and RegistrationTime, which are static and shared by every caller of
  /// Registrations.
  /// </summary>
  private static readonly object RegistrationLock = new object();
  /// <summary>
  /// The loops take Win64 before WinGDK. FindShipping and ReadLoose throw when both platform
  /// folders hold a shipping executable.
  /// </summary>
  private static readonly string[] Platforms = new string[] { "Win64", "WinGDK" };
  private static List<PackageRegistration> RegistrationCache;
  private static DateTime RegistrationTime;
  private string ConfigPath;
  /// <summary>
  /// DuneEvidence records that the loose file layout or the config names matched. DesktopEntry is
  /// set once a config declares exactly one PC executable.
  /// </summary>
  private bool DuneEvidence, DesktopEntry;
  /// <summary>
  /// One limit covers metadata text, PowerShell output and serializer JSON: 1,048,576 characters.
  /// </summary>
  private const int MaxConfig = 1024 * 1024;
  private const string AppId = "1172710";

  /// <summary>
  /// Exceptions of these types count as expected I/O or format failures and become null results,
  /// skipped entries or Issues. Every catch in this class rethrows any other type.
  /// </summary>
  private static bool NormalError(Exception ex) {
    return ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException ||
           ex is NotSupportedException || ex is System.Security.SecurityException ||
           ex is XmlException || ex is FormatException || ex is OverflowException;
  }

  /// <summary>
  /// Rejects blank, over-long and control-character input, strips surrounding whitespace and
  /// quotes, and normalizes the path. Trailing separators are trimmed except on a bare root, so
  /// "C:\Games\" becomes "C:\Games" while "C:\" stays "C:\".
  /// </summary>
  private static string Full(string path) {
    if (string.IsNullOrWhiteSpace(path) || path.Length > 32700 ||
        path.IndexOfAny(new char[] { '\0', '\r', '\n' }) >= 0)
      throw new ArgumentException("Invalid installation path.");
    string full = Path.GetFullPath(path.Trim().Trim('"'));
    return full.Length == Path.GetPathRoot(full).Length ? full : full.TrimEnd('\\', '/');
  }

  /// <summary>
  /// Resolves a relative path inside root or throws FormatException. For example "Bin/Game.exe"
  /// becomes root\Bin\Game.exe, while "..\x", "a\.\b", "a\\b" (empty segment) and "name." (trailing
  /// dot) are rejected before anything is combined.
  /// </summary>
  private static string Child(string root, string relative) {
    if (string.IsNullOrWhiteSpace(relative) || relative.Length > 4096 ||
        Path.IsPathRooted(relative) || relative.IndexOf(':') >= 0 ||
        relative.IndexOfAny(new char[] { '\0', '\r', '\n' }) >= 0)
      throw new FormatException("Executable path must be relative to the installation.");
    // Forward slashes from config attributes are converted first so that the component check sees
    // every segment.
    string portable = relative.Replace('/', '\\');
    foreach (string part in portable.Split('\\'))
      if (part == "." || part == ".." || part.Length == 0 || part.TrimEnd(' ', '.') != part)
        throw new FormatException("Executable path contains an unsafe component.");
    // The prefix test appends a separator, so with root "C:\Game" a path such as
    // "C:\GameOther\x.exe" does not count as inside.
    string value = Full(Path.Combine(root, portable));
    if (!value.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
      throw new FormatException("Executable escapes the installation.");
    // Links are checked after the textual containment test, because a reparse point inside root
    // can still redirect the path.
    NoLinks(root, value);
    return value;
  }

  /// <summary>
  /// Walks from value up through its parents and stops at root, throwing if any existing item on
  /// the way, root included, is a reparse point. Items that do not exist are skipped, so a missing
  /// file passes. A value outside root ends the loop at once.
  /// </summary>
  private static void NoLinks(string root, string value) {
    // Reject reparse points only in the configured installation subtree. External
    // filesystem links above the chosen folder (for example local mount points) are
    // outside the trust boundary and must not block ordinary installation detection.
    for (string item = value; item != null && (string.Equals(item, root, StringComparison.OrdinalIgnoreCase) ||
                       item.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
         item = Path.GetDirectoryName(item)) {
      // Existence is tested first because GetAttributes throws for a missing path.
      if ((File.Exists(item) || Directory.Exists(item)) &&
          (File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0)
        throw new FormatException("A reparse point requires manual installation review.");
      // Stops once root itself has been checked, so no folder above the installation is tested.
      if (string.Equals(item, root, StringComparison.OrdinalIgnoreCase)) break;
    }
  }

  /// <summary>
  /// Reads a text file of at most MaxConfig characters with a UTF-8 reader that honours a byte
  /// order mark. The size check rejects large files early. The buffer is one character longer than
  /// the limit, so content that grew after that check is caught by the total &gt; MaxConfig test.
  /// </summary>
  private static string BoundedText(string path) {
    if (new FileInfo(path).Length > MaxConfig)
      throw new FormatException("Installation metadata exceeds the size limit.");
    using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
    using (StreamReader reader = new StreamReader(stream, System.Text.Encoding.UTF8, true)) {
      char[] data = new char[MaxConfig + 1]; int total = 0;
      // Reads until the buffer is full or the file ends, because Read may return fewer characters
      // than requested.
      while (total < data.Length) {
        int read = reader.Read(data, total, data.Length - total);
        if (read == 0) break;
        total += read;
      }
      if (total > MaxConfig) throw new FormatException("Installation metadata exceeds the size limit.");
      return new string(data, 0, total);
    }
  }

  /// <summary>
  /// Parses MicrosoftGame.config from the bounded text with DTDs prohibited, no resolver and no
  /// entity expansion, and requires the root element to be named Game.
  /// </summary>
  private static XmlDocument Config(string path) {
    XmlReaderSettings settings = new XmlReaderSettings {
      DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null,
      MaxCharactersInDocument = MaxConfig, MaxCharactersFromEntities = 0,
      IgnoreComments = true
    };
    XmlDocument doc = new XmlDocument { XmlResolver = null };
    using (XmlReader reader = XmlReader.Create(new StringReader(BoundedText(path)), settings))
      doc.Load(reader);
    if (doc.DocumentElement == null || doc.DocumentElement.Name != "Game")
      throw new FormatException("MicrosoftGame.config requires a Game root.");
    return doc;
  }

  /// <summary>
  /// Returns a required attribute. It throws on a null element, an empty or over-long value, or any
  /// control character. GetAttribute returns "" for a missing attribute, so absence fails as empty.
  /// </summary>
  private static string Attr(XmlElement element, string key, int limit) {
    if (element == null) throw new FormatException("Required Microsoft package metadata is missing.");
    string value = element.GetAttribute(key);
    if (value.Length == 0 || value.Length > limit || Regex.IsMatch(value, @"[\x00-\x1f]"))
      throw new FormatException("Invalid Microsoft package identity.");
    return value;
  }

  private static string ShippingPlatform(string path) {
    foreach (string candidate in Platforms) {
      string directory = Path.GetDirectoryName(path);
      string grandparent = directory == null ? null : Path.GetDirectoryName(directory);
      if (string.Equals(Path.GetFileName(directory), candidate, StringComparison.OrdinalIgnoreCase) &&
          string.Equals(Path.GetFileName(grandparent), "Binaries", StringComparison.OrdinalIgnoreCase) &&
          string.Equals(Path.GetExtension(path), ".exe", StringComparison.OrdinalIgnoreCase))
        return candidate;
    }
    return null;
  }

  /// <summary>
  /// True when value contains both words, in any letter case and in either order.
  /// </summary>
  private static bool DuneName(string value) {
    return value != null && value.IndexOf("Dune", StringComparison.OrdinalIgnoreCase) >= 0 &&
           value.IndexOf("Awakening", StringComparison.OrdinalIgnoreCase) >= 0;
  }

  /// <summary>
  /// True only when the file opens for reading and has a non-zero length. Expected errors,
  /// including access denial, give false.
  /// </summary>
  private static bool Readable(string file) {
    if (file == null) return false;
    try { using (FileStream stream = File.Open(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) return stream.Length > 0; }
    catch (Exception ex) { if (NormalError(ex)) return false; throw; }
  }

  /// <summary>
  /// Derives the flags from paths already set. CanLaunch also accepts an existing but unreadable
  /// launch file for a config-declared package, or a registered AUMID. CanDeploy is first true only
  /// for a package whose shipping file exists but cannot be read. When that file is readable,
  /// CanDeploy is recomputed below from its PE header.
  /// </summary>
  private void Capabilities() {
    CanLaunch = Readable(LaunchPath) || (Store == "microsoft" && DesktopEntry && File.Exists(LaunchPath)) || (Registered && !string.IsNullOrEmpty(Aumid));
    CanInspect = Readable(ShippingPath);
    CanDeploy = !CanInspect && Store == "microsoft" && DesktopEntry && Platform != null &&
                File.Exists(LaunchPath) && File.Exists(ShippingPath) && BinPath != null;
    if (CanInspect) {
      // ReadPeHeader throws FormatException for a malformed file, and the catch below turns that
      // into an issue.
      try { using (FileStream stream = File.OpenRead(ShippingPath)) using (BinaryReader reader = new BinaryReader(stream)) {
        // 0x8664 and 0x20b are the AMD64 machine and PE32+ magic values. A readable executable of
        // any other kind is never deployable.
        PeHeader header = ReadPeHeader(reader); bool ok = header.Machine == 0x8664 && header.Magic == 0x20b;
        // Unlike CanLaunch, this needs a launch file and ignores any registration.
        CanDeploy = ok && (Readable(LaunchPath) || (Store == "microsoft" && DesktopEntry && File.Exists(LaunchPath)));
        if (!ok) Issues.Add("Mod deployment requires an AMD64 PE32+ game executable.");
        else if (!CanDeploy) Issues.Add("The game launch executable is unavailable. Check installation access before starting a mod session.");
      }}
      catch (Exception ex) { if (!NormalError(ex)) throw;
        // CanDeploy stays false here, because the readable-file case set it false above.
        Issues.Add("The game executable header could not be validated (" + ex.GetType().Name + "). Check installation access or verify the game files."); }
    }
    Usable = File.Exists(LaunchPath) && File.Exists(ShippingPath) && BinPath != null;
  }

  /// <summary>
  /// Chooses ShippingPath and Platform in three steps. First, a launch path that is itself a
  /// -Shipping.exe under Binaries\&lt;platform&gt; is taken as is. Otherwise
  /// DuneSandbox\Binaries\&lt;platform&gt; and Binaries\&lt;platform&gt; under Root are searched,
  /// limited to the launch path's platform when it has one. Last, a launch executable in a platform
  /// folder is used if its name neither ends in _BE nor contains "launch". BinPath becomes the
  /// folder of the result, or null.
  /// </summary>
  private void FindShipping() {
    string launchPlatform = LaunchPath == null ? null : ShippingPlatform(LaunchPath);
    if (launchPlatform != null && File.Exists(LaunchPath) &&
        Path.GetFileName(LaunchPath).EndsWith("-Shipping.exe", StringComparison.OrdinalIgnoreCase)) {
      ShippingPath = LaunchPath; Platform = launchPlatform; BinPath = Path.GetDirectoryName(ShippingPath);
      return;
    }
    foreach (string area in new string[] { @"DuneSandbox\Binaries\", @"Binaries\" })
      foreach (string candidate in Platforms) {
        if (launchPlatform != null && launchPlatform != candidate) continue;
        string dir = Child(Root, area + candidate);
        if (!Directory.Exists(dir)) continue;
        int found = 0;
        // The search stops with an error past 64 matches, and each file is checked for links
        // before it is accepted.
        foreach (string file in Directory.EnumerateFiles(dir, "*-Shipping.exe")) {
          if (++found > 64) throw new FormatException("Too many shipping executables.");
          NoLinks(Root, file);
          // Only a second, different file throws; it means the layout is ambiguous.
          if (ShippingPath != null && !string.Equals(ShippingPath, file, StringComparison.OrdinalIgnoreCase))
            throw new FormatException("Multiple shipping layouts require manual review.");
          ShippingPath = file; Platform = candidate;
        }
      }
    if (ShippingPath == null && LaunchPath != null && File.Exists(LaunchPath)) {
      string platform = ShippingPlatform(LaunchPath), name = Path.GetFileNameWithoutExtension(LaunchPath);
      if (platform != null && !name.EndsWith("_BE", StringComparison.OrdinalIgnoreCase) &&
          name.IndexOf("launch", StringComparison.OrdinalIgnoreCase) < 0) { ShippingPath = LaunchPath; Platform = platform; }
    }
    BinPath = ShippingPath == null ? null : Path.GetDirectoryName(ShippingPath);
  }

  /// <summary>
  /// A folder counts as an installation root when it holds MicrosoftGame.config or one of the loose
  /// files that HasDuneFiles looks for.
  /// </summary>
  private static bool HasEvidence(string root) {
    if (File.Exists(Path.Combine(root, "MicrosoftGame.config"))) return true;
    return HasDuneFiles(root);
  }

  private static bool HasDuneFiles(string root) {
    if (File.Exists(Path.Combine(root, "DuneSandbox.exe"))) return true;
    foreach (string platform in Platforms)
      if (File.Exists(Path.Combine(root, "DuneSandbox", "Binaries", platform, "DuneSandbox-" + platform + "-Shipping.exe"))) return true;
    return false;
  }

  /// <summary>
  /// Returns null for blank input or when no evidence is found, and otherwise a GameInstall that
  /// may be marked unusable. A file path starts from its folder. That folder and up to eight
  /// parents are tried, and failing that the Content subfolder of the selection. A config whose
  /// names and files do not match the game gives null.
  /// </summary>
  internal static GameInstall Inspect(string input) {
    if (string.IsNullOrWhiteSpace(input)) return null;
    GameInstall game = null;
    try {
      string selected = Full(input);
      if (File.Exists(selected)) selected = Path.GetDirectoryName(selected);
      string root = selected;
      for (int depth = 0; depth < 8 && root != null && !HasEvidence(root); depth++) root = Path.GetDirectoryName(root);
      // For example, selecting C:\XboxGames\Game when only C:\XboxGames\Game\Content holds
      // evidence reaches this Content check.
      if (root == null || !HasEvidence(root)) {
        string child = Path.Combine(selected, "Content");
        if (!HasEvidence(child)) return null; root = Full(child);
      }
      // DuneEvidence comes from the loose files before the config is read, so ReadMicrosoft can
      // accept a config with generic names when those files are present.
      game = new GameInstall { Root = root, DuneEvidence = HasDuneFiles(root) };
      // Refuses a root that is itself a reparse point.
      NoLinks(root, root);
      string config = Path.Combine(root, "MicrosoftGame.config");
      if (File.Exists(config)) { if (!game.ReadMicrosoft(config)) return null; } else game.ReadLoose();
      return game;
    } catch (Exception ex) {
      if (!NormalError(ex)) throw;
      if (game != null) {
        // A package config that failed before any game match was established is not reported as an
        // installation.
        if (game.Store == "microsoft" && !game.DuneEvidence) return null;
        // Clears every capability and LaunchPath, so Report lists no launch file for a failed
        // inspection.
        game.Usable = game.CanLaunch = game.CanDeploy = game.CanInspect = false;
        game.LaunchPath = null; game.Issues.Add("Installation metadata could not be validated (" + ex.GetType().Name + ").");
      }
      return game;
    }
  }

  private bool ReadMicrosoft(string config) {
    Store = "microsoft"; RequiresSteam = false; ConfigPath = config; NoLinks(Root, config);
    XmlDocument doc = Config(config);
    XmlElement identity = doc.SelectSingleNode("/Game/Identity") as XmlElement;
    XmlElement shell = doc.SelectSingleNode("/Game/ShellVisuals") as XmlElement;
    // Names are read without validation here, so a non-matching config is dismissed before the
    // strict checks below can throw.
    string microsoftGameName = identity == null ? "" : identity.GetAttribute("Name");
    string displayName = shell == null ? "" : shell.GetAttribute("DefaultDisplayName");
    bool duneMicrosoft = DuneName(microsoftGameName) || DuneName(displayName);
    DuneEvidence |= duneMicrosoft;
    if (!DuneEvidence) return false;
    if (doc.SelectNodes("/Game/Identity").Count != 1 || doc.SelectNodes("/Game/ExecutableList").Count != 1)
      throw new FormatException("Ambiguous Microsoft package metadata.");
    string packageName = Attr(identity, "Name", 200), publisher = Attr(identity, "Publisher", 2048), version = Attr(identity, "Version", 80);
    if (!Regex.IsMatch(packageName, @"\A[A-Za-z0-9.-]+\z") || !publisher.StartsWith("CN=", StringComparison.OrdinalIgnoreCase) ||
        !Regex.IsMatch(version, @"\A[0-9]+\.[0-9]+\.[0-9]+\.[0-9]+\z")) throw new FormatException("Invalid Microsoft package identity.");
    PackageName = packageName; PackageVersion = version;
    XmlNodeList executables = doc.SelectNodes("/Game/ExecutableList/Executable");
    if (executables.Count == 0 || executables.Count > 32) throw new FormatException("Invalid executable count.");
    List<string> candidates = new List<string>(); List<XmlElement> sources = new List<XmlElement>();
    // Every declared path goes through Child, so an unsafe or escaping Name rejects the whole
    // config, even for entries that would later be skipped.
    foreach (XmlElement item in executables) {
      string path = Child(Root, Attr(item, "Name", 4096));
      string family = item.GetAttribute("TargetDeviceFamily"), architecture = item.GetAttribute("Architecture"), devOnly = item.GetAttribute("IsDevOnly");
      // The record is added before filtering, so Report also shows skipped entries. SafeToken
      // turns unusual attribute values into null.
      DeclaredExecutables.Add(new { path = Relative(path), exists = File.Exists(path), targetDeviceFamily = SafeToken(family, 32), architecture = SafeToken(architecture, 16), id = SafeToken(item.GetAttribute("Id"), 128), alias = SafeToken(item.GetAttribute("Alias"), 128), isDevOnly = SafeToken(devOnly, 8) });
      // Dev-only, non-PC and non-x64 entries are skipped, and empty attributes count as PC, x64
      // and not dev-only. An unrecognized IsDevOnly value on an entry that passed these filters
      // throws.
      if (devOnly == "true" || devOnly == "1") continue;
      if (family.Length > 0 && !family.Equals("PC", StringComparison.OrdinalIgnoreCase)) continue;
      if (architecture.Length > 0 && !architecture.Equals("x64", StringComparison.OrdinalIgnoreCase)) continue;
      if (devOnly.Length > 0 && devOnly != "false" && devOnly != "0") throw new FormatException("Invalid development executable flag.");
      if (!Path.GetExtension(path).Equals(".exe", StringComparison.OrdinalIgnoreCase)) throw new FormatException("Declared launch target is not an executable.");
      // Repeated declarations of the same resolved path count once; this comparison is
      // case-sensitive.
      if (!candidates.Contains(path)) { candidates.Add(path); sources.Add(item); }
    }
    // Zero matches throw, and so do several distinct matches, such as two different executables
    // both declared for x64 PC.
    if (candidates.Count != 1) throw new FormatException("A unique declared Dune PC executable is required.");
    // An invalid Id or Alias becomes null rather than failing. Alias must look like a file name
    // ending in .exe.
    LaunchPath = candidates[0]; ExecutableId = SafeToken(sources[0].GetAttribute("Id"), 128); Alias = SafeAlias(sources[0].GetAttribute("Alias")); DesktopEntry = true;
    // FindShipping must run before Capabilities, which reads ShippingPath, Platform and BinPath.
    FindShipping(); Capabilities();
    if (!CanDeploy) Issues.Add("The shipping executable is unavailable or cannot support mod deployment; registered launch may still be available.");
    else if (!CanInspect) Issues.Add("Windows protects the game executable from inspection. Mod deployment still requires writable game folders and a successful runtime check.");
    return true;
  }

  /// <summary>
  /// Returns value only if it is within limit and made of letters, digits, '_', '.' and '-'. An
  /// empty string passes. Callers validate by testing SafeToken(x) == x.
  /// </summary>
  private static string SafeToken(string value, int limit) {
    return value == null || value.Length > limit || !Regex.IsMatch(value, @"\A[A-Za-z0-9_.-]*\z") ? null : value;
  }
  /// <summary>
  /// For example "Game.exe" passes, while ".exe" and "my game.exe" give null.
  /// </summary>
  private static string SafeAlias(string value) {
    return value == null || value.Length > 128 || !Regex.IsMatch(value, @"\A[A-Za-z0-9][A-Za-z0-9_.-]*\.exe\z", RegexOptions.IgnoreCase) ? null : value;
  }

  /// <summary>
  /// Handles a folder without a config. The launch path defaults to DuneSandbox.exe in Root and
  /// falls back to the shipping executable, which must exist in exactly one platform folder. Store
  /// becomes "steam" when a manifest build was read or steam_api64.dll sits beside the shipping
  /// executable or in Root, and "manual" otherwise.
  /// </summary>
  private void ReadLoose() {
    LaunchPath = Child(Root, "DuneSandbox.exe");
    foreach (string platform in Platforms) {
      string candidate = Child(Root, @"DuneSandbox\Binaries\" + platform + @"\DuneSandbox-" + platform + "-Shipping.exe");
      if (File.Exists(candidate)) { if (ShippingPath != null) throw new FormatException("Multiple shipping layouts require manual review."); Platform = platform; ShippingPath = candidate; }
    }
    if (ShippingPath == null) throw new FormatException("Dune executable layout is incomplete.");
    if (!File.Exists(LaunchPath)) LaunchPath = ShippingPath;
    BinPath = Path.GetDirectoryName(ShippingPath);
    // A manifest read error becomes an issue and leaves SteamBuild null rather than failing the
    // inspection.
    try { SteamBuild = ManifestBuild(Root); }
    catch (Exception ex) { if (!NormalError(ex)) throw; SteamBuild = null; Issues.Add("Steam version metadata could not be read (" + ex.GetType().Name + ")."); }
    RequiresSteam = SteamBuild != null ||
      File.Exists(Path.Combine(BinPath, "steam_api64.dll")) ||
      File.Exists(Path.Combine(Root, "steam_api64.dll"));
    Store = RequiresSteam ? "steam" : "manual";
    Capabilities();
    if (SteamBuild == null) Issues.Add("Game folder selected. Store version metadata is unavailable; selected mods check their runtime compatibility.");
  }

  /// <summary>
  /// Applies only when Root sits directly in a folder named common. The manifest is then read from
  /// that folder's parent, so Root ...\steamapps\common\X uses
  /// ...\steamapps\appmanifest_&lt;AppId&gt;.acf. It returns the build only when appid matches and
  /// installdir resolves back to Root, and null otherwise.
  /// </summary>
  private static string ManifestBuild(string root) {
    string common = Path.GetDirectoryName(root);
    if (common == null || !Path.GetFileName(common).Equals("common", StringComparison.OrdinalIgnoreCase)) return null;
    string file = Path.Combine(Path.GetDirectoryName(common), "appmanifest_" + AppId + ".acf");
    if (!File.Exists(file)) return null;
    Dictionary<string, object> values = Vdf.Section(Vdf.Parse(BoundedText(file)), "AppState");
    if (values == null || Vdf.Text(values, "appid") != AppId) return null;
    string installDir = Vdf.Text(values, "installdir");
    // An unsafe installdir makes Child throw, and ReadLoose records that as an issue.
    if (string.IsNullOrEmpty(installDir) || !string.Equals(Child(common, installDir), root, StringComparison.OrdinalIgnoreCase)) return null;
    string build = Vdf.Text(values, "buildid");
    long value;
    // Requiring digits only and a successful TryParse rejects values such as "-5", " 12" or
    // numbers that overflow long. "007" is returned as "7".
    if (build == null || !Regex.IsMatch(build, @"\A[0-9]+\z") || !long.TryParse(build, out value) || value <= 0) return null;
    return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
  }

  /// <summary>
  /// Collects installations from Steam library manifests, then from candidate folders, each of
  /// their child folders and each child's Content folder. Results are deduplicated by Root and
  /// capped at 128. Each source loop takes at most 128 entries, and each candidate at most 256
  /// children. An expected error skips only the library or candidate it came from.
  /// </summary>
  internal static List<GameInstall> Discover(IEnumerable<string> steamRoots, IEnumerable<string> candidateRoots) {
    List<GameInstall> result = new List<GameInstall>(); HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    // The cap is checked before Inspect runs, so no folder is inspected once the list is full.
    Action<string> add = (value) => {
      if (result.Count >= 128 || value == null) return;
      GameInstall game = Inspect(value);
      if (game != null && seen.Add(game.Root)) result.Add(game);
    };
    int count = 0;
    if (steamRoots != null) foreach (string steamRoot in SteamLibraries(steamRoots)) {
      if (++count > 128) break;
      try {
        string common = Path.Combine(Path.Combine(steamRoot, "steamapps"), "common");
        string manifest = Path.Combine(Path.Combine(steamRoot, "steamapps"), "appmanifest_" + AppId + ".acf");
        if (File.Exists(manifest)) {
          Dictionary<string, object> values = Vdf.Section(Vdf.Parse(BoundedText(manifest)), "AppState");
          // A missing installdir makes Child throw, which skips that library.
          if (values != null && Vdf.Text(values, "appid") == AppId) add(Child(common, Vdf.Text(values, "installdir")));
        }
      } catch (Exception ex) { if (!NormalError(ex)) throw; }
    }
    count = 0;
    if (candidateRoots != null) foreach (string parent in candidateRoots) {
      if (++count > 128) break;
      // The candidate itself is inspected before its children, so a direct game folder wins the
      // Root deduplication.
      add(parent);
      try {
        if (!Directory.Exists(parent)) continue;
        int entries = 0;
        foreach (string child in Directory.EnumerateDirectories(parent)) {
          if (++entries > 256) break; add(child); add(Path.Combine(child, "Content"));
        }
      } catch (Exception ex) { if (!NormalError(ex)) throw; }
    }
    return result;
  }

  /// <summary>
  /// Expands the given roots into library folders. Each rooted input is added, then
  /// steamapps\libraryfolders.vdf and config\libraryfolders.vdf are read, and each numeric entry
  /// contributes its "path" field or its plain string value. Blank or relative paths are ignored,
  /// duplicates are removed case-insensitively, and at most 128 roots are returned.
  /// </summary>
  private static List<string> SteamLibraries(IEnumerable<string> source) {
    List<string> roots = new List<string>(); HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    Action<string> add = (value) => { if (roots.Count >= 128 || string.IsNullOrWhiteSpace(value) || !Path.IsPathRooted(value)) return; string full = Full(value); if (seen.Add(full)) roots.Add(full); };
    int count = 0;
    foreach (string item in source) {
      if (++count > 128) break;
      // An input that fails normalization is skipped entirely, including its vdf files.
      try { add(item); } catch (Exception ex) { if (NormalError(ex)) continue; throw; }
      foreach (string relativePath in new string[] { Path.Combine("steamapps", "libraryfolders.vdf"), Path.Combine("config", "libraryfolders.vdf") }) {
        try {
          string summary = Path.Combine(item, relativePath); if (!File.Exists(summary)) continue;
          Dictionary<string, object> section = Vdf.Section(Vdf.Parse(BoundedText(summary)), "libraryfolders"); if (section == null) continue;
          // Only numeric keys are library entries; any other key in the section is ignored.
          foreach (KeyValuePair<string, object> property in section) { int n; if (!int.TryParse(property.Key, out n)) continue;
            Dictionary<string, object> value = property.Value as Dictionary<string, object>; add(value == null ? property.Value as string : Vdf.Text(value, "path")); }
        } catch (Exception ex) { if (!NormalError(ex)) throw; }
      }
    }
    return roots;
  }

  /// <summary>
  /// Combines Core.SteamRoots() with an XboxGames folder at the root of every ready fixed drive,
  /// then attaches package registrations to the result.
  /// </summary>
  internal static List<GameInstall> Discover() {
    List<string> wellKnown = new List<string>();
    foreach (DriveInfo drive in DriveInfo.GetDrives()) {
      try { if (drive.IsReady && drive.DriveType == DriveType.Fixed) wellKnown.Add(Path.Combine(drive.RootDirectory.FullName, "XboxGames")); }
      catch (IOException) { /* A transient drive-state change is treated as an unavailable candidate. */ }
    }
    List<GameInstall> games = Discover(Core.SteamRoots(), wellKnown);
    MergeRegistrations(games, Registrations()); return games;
  }

  /// <summary>
  /// A non-package result from Inspect is returned as is. For a package, or for no result,
  /// registrations are searched. A matching name and version attaches the registration to the
  /// inspected game. A registration whose location equals the input resolves through
  /// InspectRegistered, with the plain result as fallback.
  /// </summary>
  internal static GameInstall Resolve(string input) {
    GameInstall normal = Inspect(input); if (normal != null && normal.Store != "microsoft") return normal;
    foreach (PackageRegistration package in Registrations()) {
      if (normal != null && normal.Store == "microsoft" && normal.PackageName == package.Name && normal.PackageVersion == package.Version) { AttachRegistration(normal, package); return normal; }
      foreach (string location in package.Locations) {
        try { if (string.Equals(Full(input), Full(location), StringComparison.OrdinalIgnoreCase)) return InspectRegistered(package) ?? normal; }
        catch (Exception ex) { if (!NormalError(ex)) throw; }
      }
    }
    return normal;
  }

  private static bool RegistrationValid(PackageRegistration package) {
    return package != null && !string.IsNullOrEmpty(package.Name) && SafeToken(package.Name, 200) == package.Name &&
      !string.IsNullOrEmpty(package.Family) && SafeToken(package.Family, 255) == package.Family &&
      package.Family.StartsWith(package.Name + "_", StringComparison.Ordinal) &&
      package.Version != null && Regex.IsMatch(package.Version, @"\A[0-9]+\.[0-9]+\.[0-9]+\.[0-9]+\z");
  }

  /// <summary>
  /// Keeps package apps whose Id is a safe token and that match the game. When the config gave an
  /// ExecutableId the match is by Id; otherwise it is by display name through DuneName.
  /// </summary>
  private static void AttachRegistration(GameInstall game, PackageRegistration package) {
    if (!RegistrationValid(package)) return; List<RegisteredApp> apps = new List<RegisteredApp>();
    foreach (RegisteredApp item in package.Apps) if (!string.IsNullOrEmpty(item.Id) && SafeToken(item.Id, 128) == item.Id &&
      (string.IsNullOrEmpty(game.ExecutableId) ? DuneName(item.DisplayName) : item.Id == game.ExecutableId)) apps.Add(item);
    // Exactly one matching app is required. Zero or several matches leave the game unregistered.
    // The new AUMID makes the game launchable, as in Capabilities; the other capabilities and
    // issues from the inspection stay as they are.
    if (apps.Count == 1) { game.Registered = true; game.Aumid = package.Family + "!" + apps[0].Id; game.CanLaunch = true; }
  }

  /// <summary>
  /// Tries each rooted location of a valid package that has at most four locations and 32 apps. A
  /// location that inspects as the same package and version gets the registration and is returned
  /// at once if it can deploy; otherwise it may be kept as a launch-only result. A location with no
  /// detectable files gives a bare package instance whose only capability comes from the
  /// registration. Returns null when nothing qualifies.
  /// </summary>
  internal static GameInstall InspectRegistered(PackageRegistration package) {
    if (!RegistrationValid(package) || package.Locations.Count > 4 || package.Apps.Count > 32) return null;
    GameInstall relaunchOnly = null;
    foreach (string location in package.Locations) {
      try {
        if (!Path.IsPathRooted(location)) continue;
        GameInstall game = Inspect(location);
        if (game != null && game.Store == "microsoft" && game.PackageName == package.Name && game.PackageVersion == package.Version) {
          AttachRegistration(game, package);
          if (game.CanDeploy) return game;
          // The kept result is replaced only when it cannot launch and this one can, so earlier
          // locations win ties.
          if (relaunchOnly == null || (!relaunchOnly.CanLaunch && game.CanLaunch)) relaunchOnly = game;
        } else if (game == null) {
          // Reached only when Inspect found nothing, so a location that inspects as another
          // package or store is ignored. If Full throws here, the catch skips the location.
          GameInstall registered = new GameInstall { Root = Full(location), Store = "microsoft", PackageName = package.Name, PackageVersion = package.Version };
          AttachRegistration(registered, package);
          // The bare instance is kept only when the registration gave it an AUMID and no earlier
          // candidate exists.
          if (registered.CanLaunch && relaunchOnly == null) { registered.Issues.Add("Windows can launch this registered installation. Its game files are unavailable for mod deployment."); relaunchOnly = registered; }
        }
      }
      catch (Exception ex) { if (!NormalError(ex)) throw; }
    }
    return relaunchOnly;
  }

  /// <summary>
  /// For up to 512 packages, attaches each one to every discovered package game with the same name
  /// and version. A package that matches nothing is inspected from its own locations and appended
  /// while the list has fewer than 128 games.
  /// </summary>
  internal static void MergeRegistrations(List<GameInstall> games, IEnumerable<PackageRegistration> packages) {
    int count = 0;
    foreach (PackageRegistration package in packages) {
      if (++count > 512) break;
      bool known = false;
      foreach (GameInstall game in games) if (game.Store == "microsoft" && game.PackageName == package.Name && game.PackageVersion == package.Version) { AttachRegistration(game, package); known = true; }
      if (!known && games.Count < 128) { GameInstall registered = InspectRegistered(package); if (registered != null) games.Add(registered); }
    }
  }

  /// <summary>
  /// Turns the PowerShell JSON array into validated registrations. Blank, oversize or non-array
  /// input gives an empty list. A record is dropped when its identity fails RegistrationValid or
  /// when its locations or apps array is missing or too long. Unrooted locations and unsafe apps
  /// are dropped one by one. An expected exception ends parsing and returns the records collected
  /// so far.
  /// </summary>
  internal static List<PackageRegistration> ParseRegistrations(string json) {
    List<PackageRegistration> result = new List<PackageRegistration>();
    if (string.IsNullOrWhiteSpace(json) || json.Length > MaxConfig) return result;
    try {
      object[] records = new System.Web.Script.Serialization.JavaScriptSerializer{ MaxJsonLength = MaxConfig, RecursionLimit = 12 }.DeserializeObject(json) as object[];
      if (records == null || records.Length > 512) return result;
      foreach (object raw in records) {
        Dictionary<string, object> map = raw as Dictionary<string, object>; if (map == null) continue;
        // Returns null for missing or non-string values, and RegistrationValid then rejects the
        // record.
        Func<string,string> text = key => map.ContainsKey(key) ? map[key] as string : null;
        PackageRegistration package = new PackageRegistration { Name = text("name"), Family = text("family"), Version = text("version") };
        if (!RegistrationValid(package)) continue;
        object value; object[] locations = map.TryGetValue("locations", out value) ? value as object[] : null;
        if (locations == null || locations.Length > 4) continue;
        // Locations are stored after normalization by Full. A path that Full rejects throws and
        // ends parsing.
        foreach (object location in locations) { string path = location as string; if (path != null && path.Length < 32700 && Path.IsPathRooted(path)) package.Locations.Add(Full(path)); }
        object[] apps = map.TryGetValue("apps", out value) ? value as object[] : null;
        if (apps == null || apps.Length > 32) continue;
        foreach (object entry in apps) {
        Dictionary<string, object> app = entry as Dictionary<string, object>; if (app == null) continue;
        RegisteredApp item = new RegisteredApp();
        if (app.TryGetValue("id", out value)) item.Id = value as string; if (app.TryGetValue("display", out value)) item.DisplayName = value as string; if (app.TryGetValue("exe", out value)) item.Executable = value as string;
        // An app needs a safe Id and a display name of at most 256 characters. A package left with
        // no valid apps is still added, and AttachRegistration then finds no match for it.
        if (!string.IsNullOrEmpty(item.Id) && SafeToken(item.Id, 128) == item.Id && (item.DisplayName == null || item.DisplayName.Length <= 256)) package.Apps.Add(item);
        } result.Add(package);
      }
    } catch (Exception ex) { if (!NormalError(ex) && !(ex is InvalidOperationException)) throw; }
    return result;
  }

  /// <summary>
  /// Returns the cached list, refreshing it when it is absent or older than 30 seconds. Holding the
  /// lock during the refresh makes concurrent callers wait for one PowerShell run. Every caller
  /// receives the same list instance.
  /// </summary>
  private static List<PackageRegistration> Registrations() {
    lock (RegistrationLock) { if (RegistrationCache == null || DateTime.UtcNow - RegistrationTime > TimeSpan.FromSeconds(30)) { RegistrationCache = ReadRegistrations(); RegistrationTime = DateTime.UtcNow; } return RegistrationCache; }
  }

  /// <summary>
  /// Runs Windows PowerShell to list main packages with their install locations and the Start menu
  /// app IDs of each family, and gets them back as compressed JSON. The process has 8 seconds to
  /// exit and each output reader one more second. A timeout, oversize output, a missing
  /// powershell.exe or an expected start failure all give an empty list.
  /// </summary>
  private static List<PackageRegistration> ReadRegistrations() {
    List<PackageRegistration> result = new List<PackageRegistration>();
    // The effective location, when present, is placed ahead of InstallLocation, and the text after
    // the family name and '!' becomes each app Id.
    const string script = @"
$ErrorActionPreference='SilentlyContinue'; $ProgressPreference='SilentlyContinue';
[Console]::OutputEncoding=New-Object Text.UTF8Encoding($false);
$starts=@(Get-StartApps | Where-Object { $_.AppID -like '*!*' } | Select-Object -First 2048);
$null=[Windows.Management.Deployment.PackageManager,Windows.Management.Deployment,ContentType=WindowsRuntime];
$pm=New-Object Windows.Management.Deployment.PackageManager;
$records=@(Get-AppxPackage -PackageTypeFilter Main | Select-Object -First 512 | ForEach-Object {
  $p=$_; $locs=@($p.InstallLocation); $found=@($starts | Where-Object { $_.AppID.StartsWith($p.PackageFamilyName+'!') });
  try { $win=$pm.FindPackageForUser('', $p.PackageFullName); $effective=$win.EffectiveLocation.Path; if($effective) { $locs=@($effective)+$locs } } catch {}
  $locs=@($locs | Where-Object { $_ } | Select-Object -Unique -First 4);
  $apps=@($found | Select-Object -First 32 | ForEach-Object { @{ id=$_.AppID.Substring($p.PackageFamilyName.Length+1); display=$_.Name; exe='' } });
  @{ name=$p.Name; family=$p.PackageFamilyName; version=$p.Version.ToString(); locations=$locs; apps=$apps }
}); ConvertTo-Json -InputObject $records -Depth 6 -Compress";
    try {
      string exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe");
      if (!File.Exists(exe)) return result;
      using (Process process = Process.Start(new ProcessStartInfo(exe, "-NoLogo -NoProfile -NonInteractive -Command \"" + script + "\"") {
        UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden,
        RedirectStandardOutput = true, RedirectStandardError = true,
        StandardOutputEncoding = System.Text.Encoding.UTF8 })) {
      // Both streams are read asynchronously before waiting, so a full pipe buffer cannot stall
      // the child before it exits.
      System.Threading.Tasks.Task<string> output = process.StandardOutput.ReadToEndAsync(), error = process.StandardError.ReadToEndAsync();
      if (!process.WaitForExit(8000)) { try { process.Kill(); } catch (InvalidOperationException) { /* The process exited between checks. */ } return result; }
      if (!output.Wait(1000) || !error.Wait(1000) || output.Result.Length > MaxConfig) return result;
      return ParseRegistrations(output.Result);
      }
    } catch (Exception ex) { if (!NormalError(ex) && !(ex is System.ComponentModel.Win32Exception) && !(ex is InvalidOperationException) && !(ex is AggregateException)) throw; }
    return result;
  }

  /// <summary>
  /// Strips the Root prefix, so Root C:\G and C:\G\Bin\a.exe give Bin\a.exe. A path outside Root
  /// becomes "&lt;outside-install&gt;", so no absolute path reaches the report.
  /// </summary>
  private string Relative(string path) {
    if (path == null) return null;
    string prefix = Root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
    return path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? path.Substring(prefix.Length) : "<outside-install>";
  }

  /// <summary>
  /// Builds the JSON report. It includes a section for the config when one was read, one entry per
  /// distinct existing shipping and launch file with size, filtered version strings, a PE summary
  /// and an optional lowercase hex SHA-256, plus the flags and issues. Expected errors for a file
  /// are recorded as the exception type name instead of failing the report.
  /// </summary>
  internal string Report(bool includeHashes) {
    object configReport = null;
    if (ConfigPath != null) {
      var report = new Dictionary<string, object> { { "path", "MicrosoftGame.config" }, { "declaredExecutables", DeclaredExecutables.ToArray() } };
      try {
        // The config is checked again for links and size, because the file can change after
        // inspection.
        NoLinks(Root, ConfigPath); long length = new FileInfo(ConfigPath).Length; report["bytes"] = length;
        if (length > MaxConfig) throw new FormatException("Installation metadata exceeds the size limit.");
        if (includeHashes) using (FileStream stream = File.OpenRead(ConfigPath))
          using (SHA256 sha = SHA256.Create()) report["sha256"] = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
      } catch (Exception ex) { if (!NormalError(ex)) throw; report["inspectionIssue"] = ex.GetType().Name; }
      configReport = report;
    }
    var executables = new List<object>();
    HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    // ShippingPath and LaunchPath can be the same file, and the set lists it once.
    foreach (string file in new string[] { ShippingPath, LaunchPath }) {
      if (file == null || !seen.Add(file) || !File.Exists(file)) continue;
      var item = new Dictionary<string, object> { { "path", Relative(file) } };
      try {
        NoLinks(Root, file);
        item["bytes"] = new FileInfo(file).Length;
        FileVersionInfo version = FileVersionInfo.GetVersionInfo(file);
        item["fileVersion"] = SafeVersion(version.FileVersion);
        item["productVersion"] = SafeVersion(version.ProductVersion);
        // A PE parsing failure is caught separately, so size, versions and hash are still
        // reported.
        try { item["pe"] = Pe(file); }
        catch (Exception ex) {
          if (!NormalError(ex)) throw;
          item["peInspectionIssue"] = ex.GetType().Name;
          item["peInspectionScope"] = "Optional import inspection failed; executable architecture and deployment eligibility are checked separately.";
        }
        if (includeHashes) using (FileStream stream = File.OpenRead(file))
          using (SHA256 sha = SHA256.Create()) item["sha256"] = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
      } catch (Exception ex) { if (!NormalError(ex)) throw; item["inspectionIssue"] = ex.GetType().Name; }
      executables.Add(item);
    }
    var serializer = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = MaxConfig };
    return serializer.Serialize(new {
      schemaVersion = 1, store = Store, platform = Platform, steamBuild = SteamBuild,
      packageName = PackageName, packageVersion = PackageVersion, requiresSteam = RequiresSteam,
      usableLayout = Usable, canLaunch = CanLaunch, canInspect = CanInspect, canDeploy = CanDeploy,
      registered = Registered, aumid = Aumid, alias = Alias,
      launchPath = Relative(LaunchPath), shippingPath = Relative(ShippingPath),
      deploymentScope = "CanDeploy identifies a candidate layout; destination writes and runtime compatibility are checked separately.",
      matchesKnownSteamBuild = Store == "steam" && (SteamBuild == "25486029" || SteamBuild == "25936403" || SteamBuild == "26050941" || SteamBuild == "26083551" || SteamBuild == "26224975" || SteamBuild == "26333948" || SteamBuild == "26438755" || SteamBuild == "26548928" || SteamBuild == "26592269" || SteamBuild == "26983797" || SteamBuild == "27097626"),
      compatibilityScope = "Installation inspection only. Mod support requires its own exact-build and runtime checks.",
      issues = Issues.ToArray(), files = executables, microsoftConfig = configReport,
      privacy = "Absolute installation paths, usernames, saves, account data and authentication data are excluded."
    });
  }

  /// <summary>
  /// Drops version strings longer than 256 characters or containing anything outside letters,
  /// digits, space and .,+_-.
  /// </summary>
  private static string SafeVersion(string value) {
    return value == null || value.Length > 256 || !Regex.IsMatch(value, @"\A[A-Za-z0-9 .,+_-]*\z") ? null : value;
  }

  /// <summary>
  /// Checks the MZ signature, the e_lfanew offset stored at byte 60, the PE signature and the
  /// optional header magic. It returns the machine, section count, optional header size, magic and
  /// optional header offset. All tables must fit in the file: e_lfanew 128, optional size 240 and 6
  /// sections need at least 152 + 240 + 240 = 632 bytes.
  /// </summary>
  private static PeHeader ReadPeHeader(BinaryReader reader) {
    Stream stream = reader.BaseStream;
    if (stream.Length < 64 || reader.ReadUInt16() != 0x5a4d) throw new FormatException("Not a PE file.");
    stream.Position = 60; long e_lfanew = reader.ReadUInt32();
    if (e_lfanew < 64 || e_lfanew + 24 > stream.Length) throw new FormatException("Invalid PE header offset.");
    stream.Position = e_lfanew;
    if (reader.ReadUInt32() != 0x00004550) throw new FormatException("Invalid PE signature.");
    ushort machine = reader.ReadUInt16(), sections = reader.ReadUInt16();
    // SizeOfOptionalHeader sits 20 bytes into the header, after the 4-byte signature and 16 bytes
    // of file header fields.
    stream.Position = e_lfanew + 20; ushort optionalSize = reader.ReadUInt16();
    long optional = e_lfanew + 24; if (sections > 96 || optionalSize < 96 || optional + optionalSize + sections * 40L > stream.Length)
      throw new FormatException("Invalid PE tables.");
    stream.Position = optional; ushort magic = reader.ReadUInt16();
    if (magic != 0x20b && magic != 0x10b) throw new FormatException("Invalid PE optional header.");
    // The data directories start at offset 112 in PE32+ and 96 in PE32, so a smaller optional
    // header cannot contain them.
    if (optionalSize < (magic == 0x20b ? 112 : 96)) throw new FormatException("Invalid PE optional header.");
    return new PeHeader { Machine = machine, Sections = sections, Size = optionalSize, Magic = magic, Optional = optional };
  }
  private sealed class PeHeader { internal ushort Machine, Sections, Size, Magic; internal long Optional; }

  /// <summary>
  /// Lists the DLL names in a PE file's import directory. NumberOfRvaAndSizes sits 4 bytes before
  /// the data directories. The import entry is the second directory, 8 bytes in. Section headers
  /// map RVAs to file offsets, and each 20-byte import descriptor names one DLL until an all-zero
  /// descriptor ends the table.
  /// </summary>
  internal static object Pe(string path) {
    using (FileStream stream = File.OpenRead(path)) using (BinaryReader reader = new BinaryReader(stream)) {
      PeHeader header = ReadPeHeader(reader);
      ushort machine = header.Machine, sections = header.Sections, optionalSize = header.Size, magic = header.Magic;
      long optional = header.Optional;
      int offset = magic == 0x10b ? 96 : magic == 0x20b ? 112 : -1;
      if (offset < 0 || optionalSize < offset + 16) throw new FormatException("Invalid PE optional header.");
      stream.Position = optional + offset - 4; uint dataDirs = reader.ReadUInt32(); uint importRva = 0, importSize = 0;
      if (dataDirs > 1) { stream.Position = optional + offset + 8; importRva = reader.ReadUInt32(); importSize = reader.ReadUInt32(); }
      var table = new List<uint[]>();
      stream.Position = optional + optionalSize;
      // Each 40-byte section header is read as an 8-byte name that is skipped, then VirtualSize,
      // VirtualAddress, SizeOfRawData and PointerToRawData, then 16 more bytes that are skipped.
      for (int i = 0; i < sections; i++) {
        stream.Position += 8;
        uint virtualSize = reader.ReadUInt32(), va = reader.ReadUInt32(), rawSize = reader.ReadUInt32(), raw = reader.ReadUInt32();
        table.Add(new uint[] { va, rawSize, raw, virtualSize }); stream.Position += 16;
      }
      // Maps an RVA through the raw data of a section. With VA 0x1000, raw size 0x2000 and raw
      // pointer 0x400, RVA 0x1800 maps to 0x400 + 0x800 = 0xC00. An RVA outside every section's
      // raw data, or one mapping past the end of the file, throws.
      Func<uint, long> offsetAt = rva => {
        foreach (uint[] section in table)
          if (rva >= section[0] && rva < (ulong)section[0] + section[1]) {
            long candidate = (long)section[2] + (rva - section[0]);
            if (candidate < stream.Length) return candidate;
          }
        throw new FormatException("PE address is outside file-backed sections.");
      };
      List<string> dlls = new List<string>();
      if (importRva != 0) {
        if (importSize < 20 || importSize > 1048576) throw new FormatException("Invalid import table size.");
        long import = offsetAt(importRva); bool terminated = false;
        // Reads at most 512 descriptors, or fewer if importSize holds fewer. A table that reaches
        // that limit without a zero descriptor throws after the loop.
        for (int index = 0; index < Math.Min(512, importSize / 20); index++) {
          long entry = import + index * 20; if (entry + 20 > stream.Length) throw new FormatException("Truncated import table.");
          stream.Position = entry; uint lookup = reader.ReadUInt32(), time = reader.ReadUInt32(), forwarder = reader.ReadUInt32(), nameRva = reader.ReadUInt32(), address = reader.ReadUInt32();
          if ((lookup | time | forwarder | nameRva | address) == 0) { terminated = true; break; }
          stream.Position = offsetAt(nameRva);
          var name = new System.Text.StringBuilder(); bool fixedLength = false;
          // A name is read as up to 256 bytes of printable ASCII and must end with a zero byte
          // within that limit and within the file.
          for (int i = 0; i < 256 && stream.Position < stream.Length; i++) {
            byte c = reader.ReadByte(); if (c == 0) { fixedLength = true; break; }
            if (c < 32 || c > 126) throw new FormatException("Invalid import name."); name.Append((char)c);
          }
          // For example "KERNEL32.dll" is accepted, while ".dll" alone or a name without the .dll
          // suffix throws. Repeated names are listed once, compared case-sensitively.
          string imported = name.ToString(); if (!fixedLength || imported.Length <= 4 || imported.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || !imported.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
            throw new FormatException("Invalid import library name."); if (!dlls.Contains(imported)) dlls.Add(imported);
        }
        if (!terminated) throw new FormatException("Import table is not terminated within its limit.");
      }
      // Known machine codes get names, and any other code is shown as four hex digits.
      return new {
        machine = machine == 0x14c ? "I386" : machine == 0x8664 ? "AMD64" : machine == 0xaa64 ? "ARM64" : "0x" + machine.ToString("x4"),
        format = magic == 0x20b ? "PE32+" : "PE32",
        imports = dlls.ToArray(),
        importsScope = "Normal import directory DLL names; delay imports and dynamically loaded DLLs are not included."
      };
    }
  }
}
}
