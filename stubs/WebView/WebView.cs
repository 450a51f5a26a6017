/*
 * Stand-in for the EdgeHTML web view control (Microsoft.Toolkit.Forms.UI.Controls.WebView). It
 * renders nothing.
 * - Navigate(url) fetches the page over HTTPS (following redirects, keeping cookies) and raises
 *   DOMContentLoaded on the UI thread with the final address; InvokeScriptAsync("eval",
 *   "document.documentElement.outerHTML") then gives that page's text. Stop ends a fetch.
 * - NavigateToLocal(path) checks that the file exists beside the exe (the assembly of the form
 *   that hosts the control), takes the
 *   ms-local-stream:// address of the local page and becomes the page console: each line of
 *   standard input is raised as ScriptNotify (what the page's window.external.notify would send),
 *   a line "window.open <url>" as NewWindowRequested, and each InvokeScriptAsync(name, args) is
 *   written to standard output as name(arg, ...). The end of standard input closes the window.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Toolkit.Win32.UI.Controls;
using Microsoft.Toolkit.Win32.UI.Controls.Interop.WinRT;

namespace Microsoft.Toolkit.Forms.UI.Controls
{
    public class WebView : Control, IWebView, ISupportInitialize
    {
        private const string LOCAL_CONTENT = "ms-local-stream://Microsoft.Win32WebViewHost_cw5n1h2txyewy_4c6f63616c436f6e74656e74";
        private const string OPEN_WINDOW = "window.open ";

        /// <summary>Where the page console reads the page's messages: standard input, as UTF-8.</summary>
        private static readonly TextReader PageConsoleInput = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));

        /// <summary>Where the page console writes the script calls: standard output, as UTF-8.</summary>
        private static readonly TextWriter PageConsoleOutput = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false));

        private readonly CookieContainer cookies = new CookieContainer();
        private CancellationTokenSource navigation;
        private string content = string.Empty;
        private Uri localPage;

        public event EventHandler<WebViewControlDOMContentLoadedEventArgs> DOMContentLoaded;

        public event EventHandler<WebViewControlScriptNotifyEventArgs> ScriptNotify;

        public event EventHandler<WebViewControlNewWindowRequestedEventArgs> NewWindowRequested;

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        public void Navigate(string source)
        {
            Stop();
            var cancellation = navigation = new CancellationTokenSource();
            Task.Run(() => FetchAsync(new Uri(source), cancellation.Token)).ContinueWith(fetch =>
            {
                if (cancellation.IsCancellationRequested || fetch.IsFaulted)
                {
                    return;
                }

                content = fetch.Result.Item2;
                OnUIThread(() => DOMContentLoaded?.Invoke(this, new WebViewControlDOMContentLoadedEventArgs(fetch.Result.Item1)));
            });
        }

        public void Stop()
        {
            navigation?.Cancel();
        }

        public void NavigateToLocal(string relativePath)
        {
            var exe = (FindForm()?.GetType() ?? typeof(WebView)).Assembly.Location;
            var file = Path.Combine(Path.GetDirectoryName(exe), relativePath.TrimStart('/'));
            if (!File.Exists(file))
            {
                throw new FileNotFoundException("The local page is not beside the exe.", file);
            }

            localPage = new Uri(LOCAL_CONTENT + relativePath);
            OnUIThread(() => DOMContentLoaded?.Invoke(this, new WebViewControlDOMContentLoadedEventArgs(localPage)));
            new Thread(ReadPageConsole) { IsBackground = true, Name = "Page console" }.Start();
        }

        public Task<string> InvokeScriptAsync(string scriptName, params string[] arguments)
        {
            if (localPage == null)
            {
                return Task.FromResult(scriptName == "eval" ? content : string.Empty);
            }

            lock (PageConsoleOutput)
            {
                PageConsoleOutput.WriteLine($"{scriptName}({string.Join(", ", arguments ?? new string[0])})");
                PageConsoleOutput.Flush();
            }

            return Task.FromResult(string.Empty);
        }

        private void ReadPageConsole()
        {
            string line;
            while ((line = PageConsoleInput.ReadLine()) != null)
            {
                var message = line.Trim();
                if (message.Length == 0)
                {
                    continue;
                }

                if (message.StartsWith(OPEN_WINDOW, StringComparison.Ordinal))
                {
                    var target = Uri.TryCreate(message.Substring(OPEN_WINDOW.Length).Trim(), UriKind.RelativeOrAbsolute, out var uri) ? uri : null;
                    OnUIThread(() => NewWindowRequested?.Invoke(this, new WebViewControlNewWindowRequestedEventArgs(target)));
                }
                else
                {
                    OnUIThread(() => ScriptNotify?.Invoke(this, new WebViewControlScriptNotifyEventArgs(localPage, message)));
                }
            }

            OnUIThread(() => FindForm()?.Close());
        }

        private async Task<Tuple<Uri, string>> FetchAsync(Uri uri, CancellationToken cancellation)
        {
            using (var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = cookies, UseCookies = true }))
            {
                for (var hops = 0; hops < 20; hops++)
                {
                    using (var response = await client.GetAsync(uri, cancellation))
                    {
                        var location = response.Headers.Location;
                        if ((int)response.StatusCode >= 300 && (int)response.StatusCode < 400 && location != null)
                        {
                            uri = location.IsAbsoluteUri ? location : new Uri(uri, location);
                            continue;
                        }

                        return Tuple.Create(uri, await response.Content.ReadAsStringAsync());
                    }
                }
            }

            throw new WebException("Too many redirects: " + uri);
        }

        /// <summary>Raises on the thread that owns the control, as the real control raises its events.</summary>
        private void OnUIThread(Action action)
        {
            if (IsHandleCreated && !IsDisposed)
            {
                BeginInvoke(action);
            }
            else if (!IsDisposed)
            {
                action();
            }
        }
    }
}
