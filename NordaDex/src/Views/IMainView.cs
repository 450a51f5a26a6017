/*
 * Extends IView with a webview-initialization event and two methods that take actions to run.
 */
using NordaDex.Forms.Mvp;
using Microsoft.Toolkit.Win32.UI.Controls;
using System;

namespace NordaDex.Views
{
    public interface IMainView : IView
    {
        event Action<IWebView> InitWebview;

        void UIInvoke(Action action);
        void InvokeInForeground(Action action);
    }
}
