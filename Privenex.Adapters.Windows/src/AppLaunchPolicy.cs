using System.Text;

namespace Privenex.Adapters.Windows;

/// <summary>Safety policy and matcher for the apps catalogue (pure C#, no I/O).</summary>
public static class AppLaunchPolicy
{
    /// <summary>
    /// Matched against the file stem only (no extension, case-insensitive), so "cmd.exe" and "CMD"
    /// both hit "cmd".
    /// </summary>
    public static readonly IReadOnlySet<string> DeniedPrograms =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            // code hosts and consoles
            "cmd", "powershell", "powershell_ise", "pwsh", "wt", "windowsterminal",
            "openconsole", "conhost", "wsl", "wslg", "wslhost",
            "bash", "sh", "mintty", "git-bash", "git-cmd",
            "ubuntu", "ubuntu2004", "ubuntu2204", "ubuntu2404", "debian", "kali", "opensuse",
            // interpreters and script hosts
            "wscript", "cscript", "mshta", "python", "pythonw", "py", "node", "java", "javaw", "ruby", "irb", "perl",
            // system configuration and diagnostics
            "regedit", "regedt32", "reg", "gpedit", "secpol", "taskschd", "schtasks", "compmgmt", "mmc",
            "services", "eventvwr", "devmgmt", "diskmgmt", "diskpart", "dfrgui", "format",
            "msiexec", "msconfig", "lusrmgr", "taskmgr", "resmon", "perfmon", "rundll32", "runas", "sc",
            "certmgr", "certlm", "netsh", "bcdedit", "recoverydrive", "iscsicpl", "odbcad32",
            "printmanagement", "control", "sysdm", "useraccountcontrolsettings", "psexec", "wmic",
            "vssadmin", "cleanmgr", "fsquirt", "systempropertiesadvanced", "setup", "uninstall", "unins000",
            "installer", "msdt", "mstsc", "quickassist", "msra", "winver", "dxdiag", "msinfo32"
        };

    /// <summary>Extensions never launchable through the catalogue path.</summary>
    public static readonly IReadOnlySet<string> DeniedExtensions =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".bat", ".cmd", ".ps1", ".psm1", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh",
            ".hta", ".msi", ".msp", ".msc", ".reg", ".scr", ".cpl", ".com", ".pif",
            ".jar", ".py", ".pyw", ".sh", ".inf", ".application", ".appref-ms"
        };

    /// <summary>A start-menu entry whose display name carries one of these is a shell/admin tool.</summary>
    public static readonly IReadOnlyList<string> DeniedNameWords = new[]
    {
        "command prompt", "powershell", "terminal", "console", "shell", "bash", "wsl", "ubuntu", "debian", "kali linux",
        "registry", "regedit", "group policy", "task scheduler", "computer management", "services",
        "event viewer", "device manager", "disk management", "disk cleanup", "defragment", "partition", "format",
        "install", "uninstall", "setup", "administrative tools", "windows tools", "system configuration",
        "security policy", "local users", "resource monitor", "task manager", "recovery drive", "iscsi",
        "odbc", "print management", "component services", "performance monitor", "control panel",
        "python", "node.js", "command line", "developer command", "native tools",
        "run as administrator", "elevated", "uac", "system information",
        "remote assistance", "quick assist",
        "windows memory diagnostic"
    };

    /// <summary>The only Windows programs allowed outside the shortcut catalogue, and only when they live
    /// in the protected Windows folder. User apps elsewhere stay openable from the catalogue;
    /// the denials stop this from becoming a backdoor into everything else under C:\Windows.</summary>
    public static readonly IReadOnlySet<string> AllowedWindowsPrograms =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "notepad", "calc", "mspaint", "snippingtool", "charmap", "magnify", "osk",
            "write", "wordpad", "explorer", "stikynot", "soundrecorder", "xpsrchvw", "wmplayer", "narrator"
        };

    /// <summary>Returns a critic explanation, or null when the app may be launched.
    /// <paramref name="requiresElevation"/> asks whether the target binary carries a requireAdministrator manifest.</summary>
    public static string? DenyReason(StartApp app, Func<string, bool>? requiresElevation = null)
    {
        // Name words are checked before any path, so a harmless-looking target under a shell-like
        // display name is still refused.
        string name = app.Name.ToLowerInvariant();
        if (DeniedNameWords.Any(w => ContainsWords(name, w)))
            return "For safety I don't open command windows, admin or system tools, or installers.";

        // Both the target path and the parsing name are tested; a shortcut can carry either one,
        // and either may be null or empty.
        foreach (string candidate in new[] { app.TargetPath, app.ParsingName })
        {
            if (string.IsNullOrEmpty(candidate)) continue;
            string lower = candidate.ToLowerInvariant();
            // Plain substring tests on the whole lowercased string, so these catch folder or
            // package names like a "WindowsTerminal" app id, not just file names.
            if (lower.Contains("powershell", StringComparison.Ordinal) ||
                lower.Contains("windowsterminal", StringComparison.Ordinal) ||
                lower.Contains("wsl", StringComparison.Ordinal) ||
                lower.Contains("canonical", StringComparison.Ordinal))
                return "For safety I don't open command windows, admin or system tools, or installers.";
            // An unparsable candidate yields an empty name and is skipped here rather than denied;
            // the substring checks above have already run on it.
            string file = SafeFileName(candidate);
            if (file.Length == 0) continue;
            string ext = Path.GetExtension(file);
            string stem = Path.GetFileNameWithoutExtension(file);
            // The "unins" prefix catches numbered uninstallers such as "unins001" that the fixed
            // list does not name.
            if (DeniedExtensions.Contains(ext) || DeniedPrograms.Contains(stem) ||
                stem.StartsWith("unins", StringComparison.OrdinalIgnoreCase))
                return "For safety I don't open command windows, admin or system tools, scripts or installers.";
        }

        // Folder and elevation checks need a fully qualified path; relative targets and bare ids
        // skip them and rely only on the name checks above.
        if (app.TargetPath is { Length: > 0 } target && Path.IsPathFullyQualified(target))
        {
            string dir = Path.GetDirectoryName(target) ?? string.Empty;
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // Compared with a trailing separator so a sibling folder such as "C:\WindowsApps" does
            // not count as inside "C:\Windows".
            bool inWindowsDir = windows.Length > 0 &&
                (dir.Equals(windows, StringComparison.OrdinalIgnoreCase) ||
                 dir.StartsWith(windows + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
            // Inside the Windows folder the rule flips to an allowlist: anything not named in
            // AllowedWindowsPrograms is refused.
            if (inWindowsDir && !AllowedWindowsPrograms.Contains(Path.GetFileNameWithoutExtension(target)))
                return "For safety I don't open Windows system tools.";
            // Elevation is only probed when a checker is supplied; without one this step never
            // denies.
            if (requiresElevation?.Invoke(target) == true)
                return "That app asks for administrator rights, so I won't open it for you.";
        }
        return null;
    }

    /// <summary>Whole-word containment: "cmd" matches "cmd", not "acme".</summary>
    static bool ContainsWords(string name, string words)
    {
        // Searching resumes one character after each hit so overlapping occurrences are all tried,
        // e.g. "shell" in "nutshell shell" fails first, then matches.
        for (int i = name.IndexOf(words, StringComparison.Ordinal); i >= 0; i = name.IndexOf(words, i + 1, StringComparison.Ordinal))
        {
            bool left = i == 0 || !char.IsLetterOrDigit(name[i - 1]);
            int end = i + words.Length;
            bool right = end >= name.Length || !char.IsLetterOrDigit(name[end]);
            if (left && right) return true;
        }
        return false;
    }

    /// <summary>Final path component; models sometimes echo a path sample back as the target.</summary>
    static string SafeFileName(string pathOrId)
    {
        // Forward slashes are turned into backslashes so "a/b/tool.exe" still yields "tool.exe".
        try { return Path.GetFileName(pathOrId.Replace('/', '\\')); }
        catch (ArgumentException) { return string.Empty; }
    }

    /// <summary>Match an app name against a spoken request; 0 when it does not match the whole request.</summary>
    public static int Score(string spoken, StartApp app)
    {
        var spokenWords = WindowMatcher.Words(spoken)
            .Where(w => w is not ("the" or "app" or "application" or "program" or "my" or "open"))
            .ToList();
        // A request made only of filler words such as "open the app" matches nothing.
        if (spokenWords.Count == 0) return 0;
        var appWords = WindowMatcher.Words(app.Name);

        string spokenKey = string.Concat(spokenWords);
        string nameKey = string.Concat(appWords);
        // Keys are joined words with no separators, so "note pad" and "Notepad" both give
        // "notepad" and score 100.
        if (spokenKey == nameKey) return 100;

        // reuse the window tokenizer: whole request, exact/substring/similar token tiers
        var title = new UserWindow(0, 0,
            Path.GetFileNameWithoutExtension(SafeFileName(app.TargetPath ?? string.Empty)), app.Name, string.Empty, string.Empty, false, false);
        int tokenScore = WindowMatcher.Score(spokenWords, title);
        // The prefix fallback needs at least 3 characters so one- or two-letter requests do not
        // match every app starting with them.
        if (tokenScore == 0 && nameKey.StartsWith(spokenKey, StringComparison.Ordinal) && spokenKey.Length >= 3)
            tokenScore = 2; // "calcu" approximating "Calculator" by prefix
        if (tokenScore == 0) return 0;

        int extra = Math.Max(0, appWords.Count - spokenWords.Count);
        // Each app word beyond the request costs 3 points, so shorter names win; e.g. token score
        // 5 with 2 extra words gives 50 - 6 = 44. The clamp keeps non-exact matches in 1..99,
        // below an exact 100.
        return Math.Clamp((tokenScore * 10) - (extra * 3), 1, 99);
    }

    /// <summary>Resolve a spoken request against catalogue entries into a ranked candidate list, top first.</summary>
    public static AppResolution Resolve(string spoken, IReadOnlyList<StartApp> apps, Func<string, bool>? requiresElevation = null)
    {
        // Equal scores fall back to shorter name, then name, so the order is deterministic for
        // identical input.
        var matches = apps.Select(a => (App: a, Score: Score(spoken, a)))
            .Where(x => x.Score > 0)
            .OrderByDescending(x => x.Score)
            .ThenBy(x => x.App.Name.Length)
            .ThenBy(x => x.App.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (matches.Count == 0)
        {
            // A common misspelling of an allowlisted app is still an app. Nothing is launched
            // on a fuzzy guess: the result is an honest "not found" plus allowed alternatives.
            var suggestions = apps.Select(a => (a.Name, Dist: SubpathResolver.Distance(SubpathResolver.Normalize(a.Name), SubpathResolver.Normalize(spoken))))
                .Where(x => x.Dist <= Math.Max(2, spoken.Length / 3) && DenyReason(new StartApp(x.Name, x.Name, null)) is null)
                .OrderBy(x => x.Dist)
                .Select(x => x.Name)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(3)
                .ToList();
            // Null app and null reason with a list means "not found, maybe one of these"; the list
            // may be empty.
            return new AppResolution(null, null, suggestions);
        }

        var top = matches[0];
        string? deny = DenyReason(top.App, requiresElevation);
        // Only the top match is checked with elevation; a denied top stops resolution instead of
        // falling to the next candidate.
        if (deny is not null) return new AppResolution(null, deny, Array.Empty<string>());

        // Equal scores, different normalized names and resolved targets: ask, never pick one silently.
        // An alias and its target with the same score ("edge", "microsoft edge") stay silent.
        var ties = matches.Where(x => x.Score == top.Score && !string.Equals(x.App.Name, top.App.Name, StringComparison.OrdinalIgnoreCase)
                                      && (x.App.TargetPath is null || !string.Equals(x.App.TargetPath, top.App.TargetPath, StringComparison.OrdinalIgnoreCase))
                                      && DenyReason(x.App) is null)
            .Select(x => x.App.Name).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // An exact 100 match is launched even when other entries tie, since ties are asked about
        // only below 100.
        if (ties.Count > 0 && top.Score < 100)
        {
            var names = new List<string> { top.App.Name };
            // At most three names are offered back: the top plus two tied alternatives.
            names.AddRange(ties.Take(2));
            return new AppResolution(null, null, names.AsReadOnly());
        }
        return new AppResolution(top.App, null, Array.Empty<string>());
    }

    /// <summary>True when the binary's embedded manifest demands elevation; a reliable binary marker lives in the
    /// XML asInvoker/requireAdministrator values. Looks for requireAdministrator in the raw bytes of the first 8 MB.</summary>
    public static bool ManifestRequiresAdmin(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            // Reading is capped at 8 MB; a marker beyond that point is not seen and the file
            // counts as not elevated.
            var buffer = new byte[(int)Math.Min(fs.Length, 8 * 1024 * 1024)];
            fs.ReadExactly(buffer);
            ReadOnlySpan<byte> ascii = "requireAdministrator"u8;
            // The manifest may be stored as UTF-16, so both byte encodings are searched.
            ReadOnlySpan<byte> utf16 = Encoding.Unicode.GetBytes("requireAdministrator");
            return buffer.AsSpan().IndexOf(ascii) >= 0 || buffer.AsSpan().IndexOf(utf16) >= 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // An unreadable file counts as not requiring elevation, so it is not denied on this
            // ground.
            return false;
        }
    }
}
