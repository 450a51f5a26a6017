/*
 * Lifecycle states of a game; BaseLibrary only sets UnInstall, Installing and Installed.
 */
namespace NordaDex.Core.GameLibrary
{
    public enum GameStatusType
    {
        UnInstall,
        Installing,
        Installed,
        Absent,
        Idle
    }
}
