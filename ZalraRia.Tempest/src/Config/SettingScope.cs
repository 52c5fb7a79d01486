/*
 * Enum of setting scopes; Local is zero, the default for unset values.
 */
namespace ZalraRia.Tempest.Config;

public enum SettingScope { Local, ServerAuthoritative, Cheat }
