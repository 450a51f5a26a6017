/*
 * Exposes a method-name suffix and three events that carry notifications and actions to a host.
 */
using System;

namespace NordaDex.Model
{
    public interface IShellMethodWrapper
    {
        string InjectMethodEnd { get; }
        event Action<string, object> Notify;
        event Action<Action> UIExecute;
        event Action<Action> OpenInForeground;
    }
}
