using System;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Cirrious.CrossCore;
using Cirrious.CrossCore.Droid.Platform;
using IdentityModel.OidcClient;
using IdentityModel.OidcClient.Browser;
using IdentityModel.OidcClient.Results;
using NLog;
using Torbeno.Mobile.Core;

namespace Torbeno.Mobile.NorroTor
{
    /// <summary>
    /// Browser sign-in (OpenID Connect) for office accounts with the provider and client id of an
    /// AuthenticationOption. The login and logout pages open in the device's browser; the provider
    /// sends the browser back to OidcConstants.RedirectUri, which WebAuthenticationCallbackActivity
    /// receives and hands to OnRedirect.
    /// </summary>
    public class WebAuthentication
    {
        /// <summary>
        /// The browser call waiting for its redirect; a new call replaces (and cancels) it.
        /// </summary>
        private static TaskCompletionSource<string> pendingRedirect;

        private readonly Logger Logger;

        public WebAuthentication(Logger logger)
        {
            Logger = logger;
        }

        public async Task<LoginResult> WebAuthenticateAsync(AuthenticationOption option)
        {
            var result = await CreateClient(option).LoginAsync(new LoginRequest());
            if (result.IsError)
            {
                Logger.Warn("[WebAuthenticateAsync] " + result.Error + " " + result.ErrorDescription);
            }
            return result;
        }

        public async Task<RefreshTokenResult> RefreshTokenAsync(string refreshToken, AuthenticationOption option)
        {
            var result = await CreateClient(option).RefreshTokenAsync(refreshToken);
            if (result.IsError)
            {
                Logger.Warn("[RefreshTokenAsync] " + result.Error + " " + result.ErrorDescription);
            }
            return result;
        }

        public async Task<LogoutResult> LogoutAsync(AuthenticationOption option, string idTokenHint)
        {
            var result = await CreateClient(option).LogoutAsync(new LogoutRequest { IdTokenHint = idTokenHint });
            if (result.IsError)
            {
                Logger.Warn("[LogoutAsync] " + result.Error + " " + result.ErrorDescription);
            }
            return result;
        }

        /// <summary>
        /// The address the browser was sent back to, with the provider's answer in it.
        /// </summary>
        public static void OnRedirect(string url)
        {
            Interlocked.Exchange(ref pendingRedirect, null)?.TrySetResult(url);
        }

        private static OidcClient CreateClient(AuthenticationOption option)
        {
            return new OidcClient(new OidcClientOptions
            {
                Authority = option.Authority,
                ClientId = option.ClientId,
                Scope = "openid profile offline_access",
                RedirectUri = OidcConstants.RedirectUri,
                PostLogoutRedirectUri = OidcConstants.RedirectUri,
                Browser = new SystemBrowser(),
            });
        }

        /// <summary>
        /// Opens the page with an ACTION_VIEW intent and waits for the redirect until the
        /// library's browser timeout.
        /// </summary>
        private class SystemBrowser : IBrowser
        {
            public async Task<BrowserResult> InvokeAsync(BrowserOptions options, CancellationToken cancellationToken = default(CancellationToken))
            {
                var redirect = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                Interlocked.Exchange(ref pendingRedirect, redirect)?.TrySetCanceled();

                var activity = Mvx.Resolve<IMvxAndroidCurrentTopActivity>().Activity;
                activity.StartActivity(new Intent(Intent.ActionView, Android.Net.Uri.Parse(options.StartUrl)));

                using (cancellationToken.Register(() => redirect.TrySetCanceled()))
                {
                    var finished = await Task.WhenAny(redirect.Task, Task.Delay(options.Timeout));
                    if (finished != redirect.Task)
                    {
                        Interlocked.CompareExchange(ref pendingRedirect, null, redirect);
                        return new BrowserResult { ResultType = BrowserResultType.Timeout };
                    }
                    if (redirect.Task.IsCanceled)
                    {
                        return new BrowserResult { ResultType = BrowserResultType.UserCancel };
                    }
                    return new BrowserResult { ResultType = BrowserResultType.Success, Response = redirect.Task.Result };
                }
            }
        }
    }
}
