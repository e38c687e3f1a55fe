/*
 * Copies game settings from a Hookshot game folder into a Longshot one. Load reads and checks the
 * source options and language files; it keeps each supported setting whose value passes its range
 * or format check and records the rest as skipped. Merge folds the accepted settings into any
 * existing target options text. Import builds the bytes to write and refuses when target settings
 * exist without overwrite, or when the running check lists programs. It then backs up the existing
 * target files into a timestamped folder, writes each file through AtomicFile and rolls back on an
 * I/O failure. FilesIn runs only the loading step to report which target files would be written.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace LongshotLauncher.Core;

public static class HookshotSettings
{
    /// <summary>
    /// Upper bound in bytes, 64 KiB, for any settings file read by ReadFile.
    /// </summary>
    public const int MaxFileSize = 65536;
    /// <summary>
    /// Writes no byte order mark and throws on invalid byte sequences, which Text turns into a "not
    /// UTF-8" refusal.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    private static readonly string[] TargetFiles = ["longshot_options.ini", "language.txt"];
    private static readonly HashSet<string> Buttons = new(
        "a b x y ls rs l r zl zr plus minus left up right down".Split(' '), StringComparer.Ordinal);
    /// <summary>
    /// Keyboard binding suffixes: every pad button plus the movement and camera directions, so a
    /// "key_" setting accepts more names than a "pad_" one.
    /// </summary>
    private static readonly HashSet<string> Keys = new(Buttons.Concat(
        "move_up move_down move_left move_right cam_up cam_down cam_left cam_right".Split(' ')), StringComparer.Ordinal);
    /// <summary>
    /// Setting names must start with a lowercase letter and be 1 to 64 characters from lowercase
    /// letters, digits, underscore and hyphen.
    /// </summary>
    private static readonly Regex KeyName = new("^[a-z][a-z0-9_-]{0,63}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Inclusive integer bounds for each plain numeric setting; a value outside its pair is skipped
    /// rather than copied.
    /// </summary>
    private static readonly Dictionary<string, (int Min, int Max)> Ranges = new(StringComparer.Ordinal)
    {
        ["quality_preset"] = (0, 5), ["fullscreen"] = (0, 1), ["gpu_device"] = (0, 8), ["frame_generation"] = (0, 8),
        ["frame_pacing"] = (0, 1), ["frame_rate_cap"] = (0, 5), ["hdr"] = (0, 2), ["hdr_paper_white"] = (80, 400),
        ["hdr_peak_brightness"] = (400, 4000), ["nvidia_reflex"] = (0, 2), ["amd_anti-lag_2"] = (0, 1),
        ["dlss"] = (0, 5), ["dlss_model"] = (0, 3), ["resolution"] = (0, 9), ["dynamic_resolution"] = (0, 1),
        ["upscaling"] = (0, 2), ["sharpness"] = (0, 100), ["anisotropic_filtering"] = (0, 4), ["handheld_profile"] = (0, 1),
        ["ultrawide"] = (0, 1), ["ultrawide_menus"] = (0, 2), ["robust_buffers"] = (0, 2), ["volume"] = (0, 100),
        ["mute_in_background"] = (0, 1), ["audio_output"] = (0, 2), ["fps_counter"] = (0, 1), ["menu_size"] = (0, 3),
        ["game_speed"] = (0, 1), ["text_speed"] = (0, 3), ["text_size"] = (0, 4), ["microphone"] = (0, 18),
        ["discord_status"] = (0, 1), ["controller_in_background"] = (0, 1), ["mouse_camera"] = (0, 1),
        ["disable_camera_centering"] = (0, 1), ["mouse_sensitivity"] = (10, 500), ["invert_mouse_vertical"] = (0, 1),
        ["invert_camera_x"] = (0, 1), ["invert_camera_y"] = (0, 1), ["stick_dead_zone"] = (0, 5), ["rumble_strength"] = (0, 150),
        ["motion_controls"] = (0, 1), ["motion_sensitivity_x"] = (10, 600), ["motion_sensitivity_y"] = (10, 300),
        ["invert_motion_x"] = (0, 1), ["invert_motion_y"] = (0, 1), ["motion_deadzone"] = (0, 2),
        ["layout_preset"] = (0, 3), ["button_prompts"] = (0, 5), ["menu_shortcut"] = (0, 2),
        ["debug_tools"] = (0, 1), ["descriptor_reuse"] = (0, 1), ["sampler_cache"] = (0, 1),
    };
    /// <summary>
    /// Settings tied to an options version. Merge drops an entry when it is not imported and the
    /// existing and imported options_version fall on opposite sides of From.
    /// </summary>
    private static readonly (string Key, int From)[] Migrated =
    [
        ("game_speed", 0),
        ("key_y", 3), ("key_zl", 3),
        ("descriptor_reuse", 4),
        ("menu_shortcut", 5),
        ("ultrawide", 6),
    ];

    private sealed record Found(IReadOnlyList<(string Key, string Value)> Options, string Language, IReadOnlyList<string> Skipped)
    {
        /// <summary>
        /// Target file names for the parts that were found, so callers can list what an import
        /// would write.
        /// </summary>
        public IReadOnlyList<string> Files => [
            .. Options is null ? Array.Empty<string>() : new[] { "longshot_options.ini" },
            .. Language is null ? Array.Empty<string>() : new[] { "language.txt" }];
    }
    /// <summary>
    /// Folder equality is case-insensitive on Windows and exact elsewhere.
    /// </summary>
    private static StringComparison Comparison => OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>
    /// With mustExist false a missing folder is accepted, but a path naming an existing file is
    /// still refused.
    /// </summary>
    private static string Folder(string path, bool mustExist = true)
    {
        var full = Saves.Real(path);
        if (mustExist && !Directory.Exists(full)) throw new SaveFailure($"No game folder at {path}.", SaveRefusal.Other);
        if (File.Exists(full)) throw new SaveFailure(path + " is a file, not a folder. Nothing was copied.", SaveRefusal.Other);
        return full;
    }

    private static byte[]? ReadFile(string path, bool emptyOk = false)
    {
        var info = new FileInfo(path);
        // Symbolic links and other reparse points are refused before any content is read.
        if (info.LinkTarget is not null || info.Exists && info.Attributes.HasFlag(FileAttributes.ReparsePoint))
            throw new SaveFailure(info.Name + " is a link: nothing was copied.", SaveRefusal.Other);
        if (Directory.Exists(path)) throw new SaveFailure(info.Name + " is a folder, not a settings file.", SaveRefusal.Other);
        // A missing file is not an error; null tells callers there is nothing to copy or back up.
        if (!info.Exists) return null;
        // Empty files are allowed only with emptyOk, which Import uses for existing target files.
        if (info.Length == 0 && !emptyOk || info.Length > MaxFileSize) throw new SaveFailure(info.Name + " is empty or too large to be a settings file.", SaveRefusal.Other);
        return File.ReadAllBytes(path);
    }

    private static string Text(byte[] bytes, string name)
    {
        try
        {
            // Leading BOM characters are stripped so the first key compares cleanly.
            var text = Utf8.GetString(bytes).TrimStart('\uFEFF');
            // Any control character other than CR, LF or tab, including NUL, rejects the whole
            // file.
            if (text.Any(c => c == 0 || char.IsControl(c) && c != '\r' && c != '\n' && c != '\t'))
                throw new SaveFailure(name + " contains invalid text.", SaveRefusal.Other);
            return text;
        }
        catch (DecoderFallbackException) { throw new SaveFailure(name + " is not UTF-8 text.", SaveRefusal.Other); }
    }

    private static bool Integer(string value, int min, int max) =>
        int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) && number >= min && number <= max;

    private static bool OutputSize(string value)
    {
        // Plain values 0 to 5 are accepted as they are; otherwise the value must be WIDTHxHEIGHT.
        if (Integer(value, 0, 5)) return true;
        var size = value.Split('x', 'X');
        if (size.Length != 2 || !int.TryParse(size[0], out var width) || !int.TryParse(size[1], out var height)) return false;
        // 0x0 is accepted as a special case before the size limits apply.
        if (width == 0 && height == 0) return true;
        // Clearing the low three bits rounds each side down to a multiple of 8; for example
        // 1921x1081 is checked as 1920x1080.
        width &= ~7;
        height &= ~7;
        // The rounded size needs at least 640x360, an area of at most 14,745,600 pixels, and a
        // width-to-height ratio between 5:4 and 48:9; 1920x1080 has area 2,073,600 and ratio 1.78,
        // so it passes.
        return width >= 640 && height >= 360
            && (long)width * height <= 14_745_600
            && width * 4L >= height * 5L
            && width * 9L <= height * 48L;
    }

    private static Found Load(string folder)
    {
        // Names of settings whose last occurrence failed its check; the result is sorted
        // ordinally.
        HashSet<string> skipped = new(StringComparer.Ordinal);
        List<(string Key, string Value)>? options = null;
        if (ReadFile(Path.Combine(folder, "hookshot_options.ini")) is { } configBytes)
        {
            // kept holds the latest valid value per key and order keeps the sequence in which keys
            // were accepted.
            var kept = new Dictionary<string, string>(StringComparer.Ordinal);
            var order = new List<string>();
            foreach (var raw in Text(configBytes, "hookshot_options.ini").Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line[0] is '#' or ';') continue;
                var separator = line.IndexOf('=');
                // A malformed line, or a name that fails KeyName, refuses the whole file instead
                // of skipping it.
                if (separator <= 0 || !KeyName.IsMatch(line[..separator].Trim()))
                    throw new SaveFailure("hookshot_options.ini has an invalid setting line.", SaveRefusal.Other);
                var key = line[..separator].Trim();
                var value = line[(separator + 1)..].Trim();
                bool valid;
                if (key == "options_version")
                {
                    // Only options versions 0 to 4 are accepted; any other version stops the
                    // import.
                    if (!Integer(value, 0, 4)) throw new SaveFailure("This Hookshot settings version has not been checked for Longshot. Nothing was copied.", SaveRefusal.Other);
                    valid = true;
                }
                else if (Ranges.TryGetValue(key, out var range)) valid = Integer(value, range.Min, range.Max);
                else if (key == "output_res") valid = OutputSize(value);
                else if (key == "microphone_device")
                    valid = Utf8.GetByteCount(value) <= 60 && !value.Any(char.IsControl);
                else if (key.StartsWith("key_", StringComparison.Ordinal) && Keys.Contains(key[4..])
                         || key.StartsWith("pad_", StringComparison.Ordinal) && Buttons.Contains(key[4..]))
                {
                    var items = value.Split(',');
                    var pad = key.StartsWith("pad_", StringComparison.Ordinal);
                    // Bindings take one or two comma-separated integers: pad values from -1 to 16,
                    // keyboard values from 0 to 255.
                    valid = items.Length is 1 or 2 && items.All(v => Integer(v.Trim(), pad ? -1 : 0, pad ? 16 : 255));
                }
                else valid = false;
                if (!valid)
                {
                    // A later invalid line cancels an earlier valid value for the same key, so the
                    // key ends up skipped.
                    skipped.Add(key);
                    if (kept.Remove(key)) order.Remove(key);
                }
                else
                {
                    // A later valid line clears an earlier skip; a key accepted again after
                    // removal moves to the end of order.
                    skipped.Remove(key);
                    if (!kept.ContainsKey(key)) order.Add(key);
                    kept[key] = value;
                }
            }
            // A section with no supported settings is not a Hookshot options file.
            if (kept.Keys.Any(k => k != "options_version")) options = [.. order.Select(k => (k, kept[k]))];
        }
        string? language = null;
        // The first non-blank line not starting with # is passed to Languages.Normalize, and a
        // null result refuses the import.
        if (ReadFile(Path.Combine(folder, "language.txt")) is { } languageBytes)
            language = Languages.Normalize(Text(languageBytes, "language.txt")
                .Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0 && !l.StartsWith('#')))
                ?? throw new SaveFailure("language.txt has no supported game language. Nothing was copied.", SaveRefusal.Other);
        // At least one of the two files must yield something to copy.
        if (options is null && language is null)
            throw new SaveFailure("No compatible Hookshot settings in that folder. Choose the Hookshot game folder.", SaveRefusal.Other);
        return new Found(options, language, skipped.Order(StringComparer.Ordinal).ToArray());
    }

    /// <summary>
    /// Called with each target file name just before it is written; an IOException or
    /// UnauthorizedAccessException it throws takes the rollback path.
    /// </summary>
    internal static Action<string>? Fault { get; set; }

    /// <summary>
    /// Comments, blank lines and lines with no name before "=" give a null key, which Merge copies
    /// through unchanged.
    /// </summary>
    private static (string? Key, string Value) Line(string line)
    {
        line = line.Trim();
        if (line.Length == 0 || line[0] is '#' or ';') return (null, "");
        var separator = line.IndexOf('=');
        return separator <= 0 ? (null, "") : (line[..separator].Trim(), line[(separator + 1)..].Trim());
    }

    /// <summary>
    /// An unreadable version counts as 0.
    /// </summary>
    private static int OptionsVersion(string value) =>
        int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var version) ? version : 0;

    /// <summary>
    /// Rewrites existing options text in place: comment and unknown lines stay, known keys get
    /// imported values where they stand, and new keys are appended in imported order.
    /// </summary>
    internal static string Merge(string? existing, IReadOnlyList<(string Key, string Value)> imported)
    {
        var values = imported.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
        // Keeps the existing line-ending style; new or LF-only text uses "\n".
        var eol = existing?.Contains("\r\n") == true ? "\r\n" : "\n";
        var lines = (existing ?? "").Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        // A trailing newline leaves an empty last element, which is removed so the final join adds
        // exactly one line ending.
        if (lines.Count > 0 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);
        // -1 means the existing text has no options_version line; the last such line wins.
        var had = -1;
        foreach (var line in lines)
        {
            var (key, value) = Line(line);
            if (key == "options_version") had = OptionsVersion(value);
        }
        var now = values.TryGetValue("options_version", out var version) ? OptionsVersion(version) : -1;
        // A setting is removed when the two versions straddle its From. With existing version 2
        // and imported version 4, key_y (From 3) is removed because 2<3 differs from 4<3, while
        // game_speed (From 0) stays because neither is below 0.
        var remove = new HashSet<string>(Migrated.Where(m => !values.ContainsKey(m.Key)
            && !(had < m.From == now < m.From)).Select(m => m.Key), StringComparer.Ordinal);
        // When nothing imported carries options_version, any existing version line is dropped.
        if (now < 0) remove.Add("options_version");
        var output = new List<string>();
        var emitted = new HashSet<string>(StringComparer.Ordinal);
        foreach (var line in lines)
        {
            var (key, _) = Line(line);
            if (key is null) { output.Add(line); continue; }
            if (remove.Contains(key)) continue;
            if (values.TryGetValue(key, out var value)) { output.Add(key + "=" + value); emitted.Add(key); }
            else output.Add(line);
        }
        // Iterating imported rather than values keeps the source order for appended keys.
        foreach (var (key, value) in imported)
            if (!emitted.Contains(key)) output.Add(key + "=" + value);
        return string.Join(eol, output) + eol;
    }

    public static IReadOnlyList<string> FilesIn(string gameFolder) => Load(Folder(gameFolder)).Files;

    // Creates only the destination; all source paths are opened read-only and remain
    // byte-for-byte untouched. Main saves and user-profile options are deliberately
    // outside this contract.
    public static HookshotSettingsCopy Import(string sourceGameFolder, string targetGameFolder,
        string backupRoot, bool overwrite, bool dryRun = false,
        Func<IReadOnlyList<string>>? running = null, Func<DateTime>? now = null, string? optionsFile = null)
    {
        // Both game folders must already exist.
        var source = Folder(sourceGameFolder);
        var target = Folder(targetGameFolder);
        // Source and target must be distinct folders.
        if (source.Equals(target, Comparison)) throw new SaveFailure("The Hookshot and Longshot game folders must differ.", SaveRefusal.Other);
        var found = Load(source);
        var paths = TargetFiles.ToDictionary(n => n, n => Path.Combine(target, n), StringComparer.Ordinal);
        // optionsFile redirects only the options target; the language file still goes into the
        // target folder.
        if (optionsFile is not null) paths["longshot_options.ini"] = Path.GetFullPath(optionsFile);
        // Existing target files are read before anything is written; empty ones are kept so they
        // can be restored byte for byte.
        var previous = TargetFiles.Select(n => (Name: n, Bytes: ReadFile(paths[n], true)))
            .Where(f => f.Bytes is not null).ToDictionary(f => f.Name, f => f.Bytes!, StringComparer.Ordinal);
        Dictionary<string, byte[]> writes = new(StringComparer.Ordinal);
        if (found.Options is not null)
        {
            var original = previous.TryGetValue("longshot_options.ini", out var bytes) ? Text(bytes, "longshot_options.ini") : null;
            writes["longshot_options.ini"] = Utf8.GetBytes(Merge(original, found.Options));
        }
        if (found.Language is not null) writes["language.txt"] = Utf8.GetBytes(found.Language + "\n");
        // Only a written file that already exists with content counts as a conflict; an empty
        // existing file is overwritten without backup.
        var conflict = writes.Keys.Any(n => previous.TryGetValue(n, out var bytes) && bytes.Length > 0);
        // A dry run reports the conflict through the result instead of refusing.
        if (!dryRun && conflict && !overwrite)
            throw new SaveFailure("Longshot already has settings there. Back them up and replace them, or keep them.", SaveRefusal.Exists);

        if (!dryRun)
        {
            // Without a running callback the platform's running-program check is used.
            var occupied = (running ?? (() => Saves.Running(Platforms.Current)))();
            if (occupied is { Count: > 0 }) throw new SaveFailure($"Close {string.Join(" and ", occupied)} before importing settings.", SaveRefusal.Running, occupied);
        }
        var stamp = (now ?? (() => DateTime.Now))().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        // The backup root may not exist yet, but it must not be a file.
        backupRoot = Folder(backupRoot, false);
        var backup = Path.Combine(backupRoot, "hookshot-settings-" + stamp);
        // Name clashes get suffixes starting at -2, so each import gets a fresh backup folder.
        for (var n = 2; Directory.Exists(backup) || File.Exists(backup); n++) backup = Path.Combine(backupRoot, $"hookshot-settings-{stamp}-{n}");
        if (Saves.Inside(source, backup) || Saves.Inside(target, backup))
            throw new SaveFailure("Choose a backup folder outside both game folders.", SaveRefusal.Other);
        // Backup is set only when there is a conflict.
        var result = new HookshotSettingsCopy(source, target, [.. writes.Keys], conflict ? backup : null, found.Skipped, found.Language);
        // A dry run returns here, after every check, without touching any file.
        if (dryRun) return result;

        if (conflict)
        {
            // Every existing target file is backed up, including one not being replaced, before
            // any write; a backup failure stops the import.
            try { foreach (var (name, bytes) in previous) AtomicFile.Write(Path.Combine(backup, name), bytes); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            { throw new SaveFailure("The settings could not be backed up (" + e.Message + "). Nothing was copied.", SaveRefusal.Other); }
        }
        try
        {
            foreach (var (name, bytes) in writes) { Fault?.Invoke(name); AtomicFile.Write(paths[name], bytes); }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // On a failed write each target file is restored to its earlier bytes, or deleted if
            // it did not exist before.
            var restored = true;
            foreach (var name in writes.Keys)
            {
                try { if (previous.TryGetValue(name, out var old)) AtomicFile.Write(paths[name], old); else File.Delete(paths[name]); }
                catch (Exception inner) when (inner is IOException or UnauthorizedAccessException) { restored = false; }
            }
            // When the rollback itself fails, the message points to the backup if there is one, or
            // else names the target folder.
            var state = result.Backup is null ? $"New, incomplete settings may remain in {target}. Remove those imported files before retrying."
                : "Restore them from the backup.";
            throw new SaveFailure((restored ? "The settings could not be imported (" : "The settings could not be imported or fully restored (") + e.Message + "). " + (restored ? "Longshot's settings are as they were." : state), SaveRefusal.Other, backup: result.Backup);
        }
        return result;
    }
}
