using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using DalvaTor.Globals;
using DalvaTor.WebView;

namespace DalvaTor
{
    /// <summary>
    /// The main window: hosts the web UI in WebView2, and PeachJSBridge answers the commands it
    /// posts.
    /// </summary>
    public class MainWindow : Window
    {
        private readonly WebView2 _webView = new WebView2();
        private PeachJSBridge _bridge;

        public MainWindow()
        {
            Title = Constants.APP_NAME;
            Width = 420;
            Height = 720;
            Content = _webView;

            _webView.CoreWebView2InitializationCompleted += OnCoreWebView2InitializationCompleted;
            // Initialisation goes on once the control has its window.
            _ = _webView.EnsureCoreWebView2Async();
            Closed += (sender, e) => _bridge?.Dispose();
        }

        /// <summary>
        /// The bridge listens before the first page loads, so it is created before navigating.
        /// </summary>
        private void OnCoreWebView2InitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            if (!e.IsSuccess)
                return;
            _bridge = new PeachJSBridge(_webView.CoreWebView2);
            _webView.CoreWebView2.Navigate(Constants.BaseSiteUrl);
        }
    }
}
