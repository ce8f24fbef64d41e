/*
 * Enums for tabs, user levels, connection state and single-link moves. TabPages and UserLevel
 * share names and numbers 0 to 3.
 */
using System.Windows;

namespace QuanoNix
{
    /// <summary>
    /// TabPages enum
    /// </summary>
    public enum TabPages
    {
        User        = 0,
        Admin       = 1,
        DRALEVOAdmin    = 2,
        DRALEVOAdminCCMS= 3,
        Settings    = 4,
        Firmware    = 5,
        Software    = 6,
        About       = 7,
        SingleLink  = 8,
    }

    /// <summary>
    /// UserLevel enum
    /// </summary>
    public enum UserLevel
    {
        User        = 0,
        Admin       = 1,
        DRALEVOAdmin    = 2,
        DRALEVOAdminCCMS= 3,
    }

    /// <summary>
    /// No explicit values, so Disconnected is 0 and the default.
    /// </summary>
    public enum ConnectStates
    {
        Disconnected,
        Connected,
        ConnectError,
    }

    public enum SingleLinkMoveMode
    {
        Start,
        Forward,
        Back,
    }
}
