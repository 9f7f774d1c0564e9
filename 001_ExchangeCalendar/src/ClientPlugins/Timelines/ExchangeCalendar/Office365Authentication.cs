/*
 * Obtains a Calendars.Read token through MSAL, either by interactive sign-in or silently from a
 * stored token cache, and passes the result and the cache bytes to the shared
 * Office365Credentials. RefreshTokenSilentlyAsync loads the stored cache into
 * _serializedTokenCache, and BeforeAccessNotification feeds it to MSAL. AfterAccessNotification
 * replaces the field whenever MSAL changes the cache, so the field carries bytes both into MSAL
 * and back out. When a silent attempt needs user interaction, the code falls back to
 * AuthenticateAsync; other failures are only logged.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Logging;
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365Authentication
    {
        private readonly Office365Credentials _office365Credentials;
        /// <summary>
        /// This field is shared by the refresh call and both cache callbacks: it holds the stored
        /// bytes before an attempt and the latest serialized cache after one.
        /// </summary>
        private byte[] _serializedTokenCache;
        private const string TokenCacheFormat = "MsalV3";

        public Office365Authentication(Office365Credentials globalCredentials)
        {
            _office365Credentials = globalCredentials;
        }

        public async Task AuthenticateAsync()
        {
            var app = PublicClientApplicationBuilder
                .Create("d3590ed6-52b3-4102-aeff-aad2292ab01c")
                .WithRedirectUri("http://localhost")
                .Build();

            // Only an after-access hook is set here, so sign-in starts from an empty cache, and
            // the field is replaced only if sign-in changes that cache.
            app.UserTokenCache.SetAfterAccess(AfterAccessNotification);

            var authenticationResult = await app.AcquireTokenInteractive(new[] { "Calendars.Read" }).ExecuteAsync();
            _office365Credentials.SetGlobalCredentials(authenticationResult, _serializedTokenCache, TokenCacheFormat);
        }

        public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate)
        {
            try
            {
                // The cache is loaded even when shouldAuthenticate is true, so a sign-in that
                // leaves the cache unchanged passes these same bytes back.
                _serializedTokenCache = _office365Credentials.SerializedTokenCache;
                if (shouldAuthenticate)
                {
                    await AuthenticateAsync().ConfigureAwait(false);
                    return;
                }

                IPublicClientApplication app = PublicClientApplicationBuilder.Create("d3590ed6-52b3-4102-aeff-aad2292ab01c").WithRedirectUri("http://localhost").Build();

                app.UserTokenCache.SetBeforeAccess(BeforeAccessNotification);

                var accounts = await app.GetAccountsAsync().ConfigureAwait(false);

                // This hook is registered after the accounts are read, so the field is overwritten
                // only if acquiring the token changes the cache.
                app.UserTokenCache.SetAfterAccess(AfterAccessNotification);

                // With no cached account, FirstOrDefault returns null and MSAL throws
                // MsalUiRequiredException, which sends control to the interactive sign-in below.
                var authenticationResult = await app.AcquireTokenSilent(new[] { "Calendars.Read" }, accounts.FirstOrDefault()).ExecuteAsync();
                _office365Credentials.SetGlobalCredentials(authenticationResult, _serializedTokenCache, TokenCacheFormat);
            }
            catch (MsalUiRequiredException)
            {
                await AuthenticateAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }
        }

        private void BeforeAccessNotification(TokenCacheNotificationArgs args)
        {
            if (_serializedTokenCache != null)
            {
                try
                {
                    // If the bytes are not MSAL v3 data, the error is logged and the ADAL v3
                    // format is tried; both failures are logged and neither exception escapes the
                    // callback.
                    args.TokenCache.DeserializeMsalV3(_serializedTokenCache, false);
                }
                catch (Exception ex1)
                {
                    ApplicationLog.WriteError(ex1);
                    try
                    {
                        args.TokenCache.DeserializeAdalV3(_serializedTokenCache);
                    }
                    catch (Exception ex2)
                    {
                        ApplicationLog.WriteError(ex2);
                    }
                }
            }
        }

        private void AfterAccessNotification(TokenCacheNotificationArgs args)
        {
            // if the access operation resulted in a cache update
            if (args.HasStateChanged)
            {
                _serializedTokenCache = args.TokenCache.SerializeMsalV3();
            }
        }
    }
}
