/*
 * View contract that raises loaded content as a string and closes with a status.
 */
using NordaDex.Forms.Mvp;
using System;

namespace NordaDex.SteamPlugin.View
{
    public interface ILoginView : IView
    {
        event Action<string> ContentLoaded;
        void Close(bool status);
    }
}
