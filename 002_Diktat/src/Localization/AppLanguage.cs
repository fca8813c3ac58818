namespace Diktat.Localization;

/// <summary>
/// The app's display language.
/// </summary>
internal enum AppLanguage { English, German }
