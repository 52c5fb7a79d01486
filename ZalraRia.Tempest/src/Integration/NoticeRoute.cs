/*
 * Enum of routes a notice can take; Log is the zero default.
 */
namespace ZalraRia.Tempest.Integration;

public enum NoticeRoute
{
    Log,
    Journal,
    Kit,
    Native,
}
