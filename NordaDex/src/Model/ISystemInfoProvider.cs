/*
 * Exposes machine and app details, network state with a change event, and SetRunOnce.
 */
using System;

namespace NordaDex.Model
{
    public interface ISystemInfoProvider
    {
        MachineInfo MachineInfo { get; }
        AppInfo AppInfo { get; }

        bool IsNetworkConnected { get; }

        event Action<bool> NetworkChanged;

        void SetRunOnce();
    }
}
