// Stand-in for the WebView2 control (Microsoft.Web.WebView2 package), which cannot run under Mono.
// It holds only the members the panel calls and shows, inside its tab, the address it was
// navigated to.
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    internal sealed class CoreWebView2
    {
        public CoreWebView2Settings Settings { get; } = new();
    }

    internal sealed class CoreWebView2Settings
    {
        public bool IsStatusBarEnabled { get; set; } = true;
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    internal sealed class WebView2 : Label
    {
        private Uri _source;

        /// <summary>Null until EnsureCoreWebView2Async completes.</summary>
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Uri Source
        {
            get => _source;
            set
            {
                _source = value;
                Text = value.ToString();
            }
        }

        public Task EnsureCoreWebView2Async()
        {
            CoreWebView2 = new CoreWebView2();
            return Task.CompletedTask;
        }
    }
}
