/*
 * Shared enumerations for safety levels, confidence, leftover kinds, app kinds, edition, theme and
 * activity levels.
 */
namespace Janitor
{
    public enum SafetyLevel { Normal, Caution, Protected }
    /// <summary>
    /// Numbered from 1, so a default zero is not a named member.
    /// </summary>
    public enum Confidence  { Questionable = 1, Good = 2, VeryHigh = 3 }
    public enum LeftoverType { Folder, File, RegistryKey, RegistryValue, Service, ScheduledTask }
    public enum AppKind     { Desktop, Store }
    public enum Edition     { Free, Pro }
    public enum ThemeMode   { System, Light, Dark }

    public enum ActivityLevel { Step, Info, Detail, Ok, Warn, Error }
}
