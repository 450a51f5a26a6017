/*
 * Login view that reports each loaded page's content and closes with success or failure.
 */
using System;
using NordaDex.Forms.Mvp;

namespace NordaDex.EpicPlugin.View
{
    public interface ILoginView : IView
    {
        event Action<string> ContentLoaded;

        void Close(bool status);
    }
}
