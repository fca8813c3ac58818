/*
 * Bundles the dictionary dialog's five texts, looked up by key through Localization.L.T. Current
 * builds a new record on every read, repeating the lookups.
 */
using System.Windows;
using System.Windows.Controls;

namespace Diktat.UI;

/// The localized texts of the custom dictionary dialog.
sealed record DictionaryTexts(string Title, string Hint, string Example, string Cancel, string Save)
{
    public static DictionaryTexts Current => new(
        Localization.L.T("Dict.Title"), Localization.L.T("Dict.Hint"),
        Localization.L.T("Dict.Example"), Localization.L.T("Common.Cancel"), Localization.L.T("Dict.Save"));
}
