/*
 * Routes a notice to the log without game UI, to the journal while the player window is open,
 * otherwise to the kit if active, else native.
 */
namespace ZalraRia.Tempest.Integration;

public static class NoticeRoutes
{
    public static NoticeRoute For(bool gameUi, bool kitActive, bool playerWindowOpen)
    {
        if (!gameUi) return NoticeRoute.Log;
        if (playerWindowOpen) return NoticeRoute.Journal;
        if (!kitActive) return NoticeRoute.Native;
        return NoticeRoute.Kit;
    }
}
