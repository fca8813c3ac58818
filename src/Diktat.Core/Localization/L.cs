// What the interface says. The strings themselves live in Strings.{en,de}.xaml as WPF resource
// dictionaries, so XAML can bind them with {DynamicResource ...} while code-only messages go
// through T/F. One source, two consumers.

using System.Globalization;
using System.IO.Packaging;
using System.Reflection;
using System.Windows;
using Application = System.Windows.Application;

namespace Diktat.Localization;

/// <summary>
/// The language used for the interface. FromWindows() is only the first launch's seed.
/// Persisted in config.toml as `language`.
///
/// Adding a language = one value, one Strings.{code}.xaml (translated as a superset of the English
/// dictionaries), one branch in Code()/Parse().
/// </summary>
public enum AppLanguage { English, German }

/// <summary>
/// String lookup. Every user-visible string goes through <see cref="T"/>, which resolves the
/// active language's resources with an English fallback; <see cref="F"/> is the same for format
/// strings.
/// </summary>
internal static class L
{
    private static ResourceDictionary? _english, _active;
    /// <summary>
    /// What has been merged into Application.Resources, so that a language switch can take the
    /// previous language's dictionary out again.
    /// </summary>
    private static ResourceDictionary? _mergedEnglish, _mergedActive;
    internal const string SharedComponent = "Diktat.Core";

    /// <summary>Which component's Strings.{xx}.xaml to load besides the shared one — the entry assembly's name.</summary>
    public static string Component { get; set; } = Assembly.GetEntryAssembly()?.GetName().Name ?? "";

    public static AppLanguage Current { get; private set; } = AppLanguage.English;

#pragma warning disable CA1810 // one-time pack: scheme registration
    static L()
    {
        // Reading this static property forces the pack URI scheme to be registered before
        // LoadComponent builds a component URI.
        _ = PackUriHelper.UriSchemePack; // pack: scheme support in component DLLs
    }
#pragma warning restore CA1810

    public static bool IsGerman => Current == AppLanguage.German;

    /// <summary>The culture matching the UI language, for formatting.</summary>
    public static CultureInfo Culture => IsGerman
        ? CultureInfo.GetCultureInfo("de-DE")
        : CultureInfo.GetCultureInfo("en-US");

    /// <summary>
    /// Raised after the UI language changes. Bound {DynamicResource} texts update on their own;
    /// code-built view models listen and rebuild.
    /// </summary>
    public static event Action? Changed;

    /// <summary>First run with no saved language: follow Windows.</summary>
    public static AppLanguage FromWindows() =>
        CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de"
            ? AppLanguage.German : AppLanguage.English;

    /// <summary>The codes used in config.toml and Strings.{code}.xaml.</summary>
    public static string Code(AppLanguage language) => language == AppLanguage.German ? "de" : "en";

    public static AppLanguage Parse(string? code) => code switch
    {
        "de" => AppLanguage.German,
        "en" => AppLanguage.English,
        _ => FromWindows(),
    };

    /// <summary>Switches the UI language: the active dictionary is merged over the English baseline.</summary>
    public static void Apply(AppLanguage language)
    {
        _english ??= Load("en");

        // English has no overlay. Lookups then resolve straight to the baseline, and T falls back
        // to it for keys missing in other languages.
        _active = language == AppLanguage.English ? null : Load(Code(language));
        Current = language;

        // Without a running WPF application, for example in tests, only Current and the
        // dictionaries for T change, and Changed still fires.
        if (Application.Current is { } app)
        {
            // The English baseline is merged once and never removed. Later dictionaries take
            // precedence, so the active language is always added after it.
            if (_mergedEnglish is null) { _mergedEnglish = _english; app.Resources.MergedDictionaries.Add(_mergedEnglish); }
            // The previous active dictionary is removed before the new one is added. Switching
            // back and forth therefore never stacks dictionaries.
            if (_mergedActive is not null) app.Resources.MergedDictionaries.Remove(_mergedActive);
            _mergedActive = _active;
            if (_mergedActive is not null) app.Resources.MergedDictionaries.Add(_mergedActive);
        }
        Changed?.Invoke();
    }

    /// <summary>User-visible text for a key. Missing in both dictionaries → the key itself.</summary>
    public static string T(string key)
    {
        _english ??= Load("en");
        return Lookup(key, _active, _english);
    }

    /// <summary>The fallback chain on its own: the active dictionary, then English, then the key.</summary>
    internal static string Lookup(string key, ResourceDictionary? active, ResourceDictionary english)
    {
        // A key mapped to a non-string resource falls through to the next level, the same as a
        // missing key.
        if (active is not null && active.Contains(key) && active[key] is string s) return s;
        if (english.Contains(key) && english[key] is string e) return e;
        return key;
    }

    /// <summary>Formatted text in the UI culture, e.g. "Connecting to {0}".</summary>
    public static string F(string key, params object[] args)
        => string.Format(Culture, T(key), args);

    /// <summary>
    /// Loads one language from every UI-strings component. Diktat.Core owns the common vocabulary;
    /// each front end keeps its own translations, and its entries win over the shared ones.
    /// </summary>
    internal static ResourceDictionary Load(string code)
    {
        var d = new ResourceDictionary();
        foreach (string component in new[] { SharedComponent, Component })
        {
            // The shared component loads first, so the second pass overwrites duplicate keys and
            // the front end's entries win.
            var loaded = (ResourceDictionary)Application.LoadComponent(
                new Uri($"/{component};component/Localization/Strings.{code}.xaml", UriKind.Relative));
            foreach (object key in loaded.Keys) d[key] = loaded[key];
        }
        return d;
    }
}
