/*
 * Login view contract: raises ContentLoaded with two strings and is closed with a success flag.
 */
using System;
using NordaDex.Forms.Mvp;

namespace NordaDex.BattleNetPlugin.View
{
    public interface ILoginView : IView
    {
        event Action<string, string> ContentLoaded;
        void Close(bool status);
    }
}
