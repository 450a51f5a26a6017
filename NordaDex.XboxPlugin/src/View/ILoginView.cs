/*
 * Defines a login view that raises an event carrying the new URI whenever its content changes, and
 * that closes with a status flag.
 */
using NordaDex.Forms.Mvp;
using System;

namespace NordaDex.XboxPlugin.View
{
    public interface ILoginView : IView
    {
        event Action<Uri> ContentChanged;
        void Close(bool status);
    }
}
