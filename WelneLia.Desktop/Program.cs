/*
 * Runs the game on Windows and hosts a hidden WebView2 browser over its window for checkout pages.
 * When the bridge supplies a native window handle, InitAsync creates the controller, sizes it to
 * the client area, wires its navigation, message and resize handlers, then installs OpenUrl and
 * CloseUrl on the bridge. The local functions share the captured controller and pending URL. A
 * checkout closes on a redirect to the return path or when the injected button posts "close".
 */
using WelneLia.Core;
using Microsoft.Web.WebView2.Core;
using System;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;

static class Program
{
    static void Main(string[] args)
    {
        PlatformBridge.Platform = "windows";
        using var game = new Game1();
        // Forwards typed characters to the bridge; nothing happens while CharacterInput is
        // unassigned.
        game.Window.TextInput += (_, e) => PlatformBridge.CharacterInput?.Invoke(e.Character);

        CoreWebView2Controller? webViewController = null;
        string? pendingCheckoutUrl = null;

        void FitToClient()
        {
            if (webViewController is null)
                return;
            var rect = game.Window.ClientBounds;
            // Clamping to 1 keeps the rectangle non-empty when the window reports zero width or
            // height, e.g. 0×0 gives 1×1.
            webViewController.Bounds = new System.Drawing.Rectangle(0, 0, Math.Max(1, rect.Width), Math.Max(1, rect.Height));
        }

        void ShowCheckout(string url)
        {
            if (webViewController is null)
                return;
            FitToClient();
            webViewController.IsVisible = true;
            webViewController.CoreWebView2.Navigate(url);
        }

        void HideCheckout()
        {
            if (webViewController is null)
                return;
            webViewController.IsVisible = false;
            // Loading about:blank unloads the checkout page instead of leaving it running while
            // hidden.
            webViewController.CoreWebView2.Navigate("about:blank");
        }

        PlatformBridge.WindowHandleReady = hwnd =>
        {
            // The task is discarded, so this handler returns at once while setup continues after
            // each await.
            _ = InitAsync(hwnd);
        };

        async Task InitAsync(nint hwnd)
        {
            try
            {
                var env = await CoreWebView2Environment.CreateAsync();
                var controller = await env.CreateCoreWebView2ControllerAsync(hwnd);
                webViewController = controller;
                // Starts hidden so the browser covers the game only while a checkout is shown.
                controller.IsVisible = false;

                FitToClient();

                controller.CoreWebView2.NavigationStarting += (_, e) =>
                {
                    // Intercept the post-checkout redirect to /return?status=... and close instead.
                    if (e.Uri.Contains("/return?status="))
                    {
                        // Cancelling keeps the return page from loading. The test is a substring
                        // match, so any URL containing the path closes the view.
                        e.Cancel = true;
                        HideCheckout();
                    }
                };

                controller.CoreWebView2.WebMessageReceived += (_, e) =>
                {
                    if (e.TryGetWebMessageAsString() == "close")
                        HideCheckout();
                };

                // Runs after every navigation; the script first looks for its button id, so
                // repeated completions on one page add one button.
                controller.CoreWebView2.NavigationCompleted += (_, _) =>
                {
                    // Inject a floating close button
                    controller.CoreWebView2.ExecuteScriptAsync(@"(function(){var b=document.getElementById('__las_close_checkout');if(b) return;b=document.createElement('button');b.id='__las_close_checkout';b.textContent='\u2715 Close';b.style.cssText='position:fixed;top:12px;left:12px;z-index:2147483647;padding:8px 14px;background:rgba(0,0,0,0.75);color:#fff;border:none;border-radius:6px;font:14px sans-serif;cursor:pointer;';b.onclick=function(){window.chrome.webview.postMessage('close');};document.body.appendChild(b);})();");
                };

                game.Window.ClientSizeChanged += (_, _) => FitToClient();

                PlatformBridge.OpenUrl = url =>
                {
                    if (webViewController is null)
                    {
                        pendingCheckoutUrl = url;
                        return;
                    }
                    ShowCheckout(url);
                };

                PlatformBridge.CloseUrl = HideCheckout;

                if (pendingCheckoutUrl is not null)
                {
                    var url = pendingCheckoutUrl;
                    // Cleared before showing, so a stored URL opens only once.
                    pendingCheckoutUrl = null;
                    ShowCheckout(url);
                }
            }
            catch
            {
            }
        }

        // Blocks in the game loop until exit; the using declaration then disposes the game.
        game.Run();
    }
}
