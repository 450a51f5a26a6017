/*
 * Stand-in for the EdgeHTML web view's WinRT event arguments
 * (Microsoft.Toolkit.Win32.UI.Controls.Interop.WinRT): only the members the project reads.
 */
using System;

namespace Microsoft.Toolkit.Win32.UI.Controls.Interop.WinRT
{
    public sealed class WebViewControlDOMContentLoadedEventArgs : EventArgs
    {
        internal WebViewControlDOMContentLoadedEventArgs(Uri uri) => Uri = uri;

        public Uri Uri { get; }
    }

    public sealed class WebViewControlScriptNotifyEventArgs : EventArgs
    {
        internal WebViewControlScriptNotifyEventArgs(Uri uri, string value)
        {
            Uri = uri;
            Value = value;
        }

        public Uri Uri { get; }

        public string Value { get; }
    }

    /// <summary>
    /// Carries only Uri, unlike the toolkit's class, which also has Referrer and a settable
    /// Handled.
    /// </summary>
    public sealed class WebViewControlNewWindowRequestedEventArgs : EventArgs
    {
        internal WebViewControlNewWindowRequestedEventArgs(Uri uri) => Uri = uri;

        public Uri Uri { get; }
    }
}
