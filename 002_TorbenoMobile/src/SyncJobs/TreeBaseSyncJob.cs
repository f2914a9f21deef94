/*
 * Fetches TreeBase data from the server under a fresh sync session key, posting status messages
 * before and after. A null response ends the job with AuthenticationException. The returned data
 * is not used any further here.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Cirrious.CrossCore;
using Torbeno.Mobile.Core;
using Torbeno.Mobile.Data;
using Torbeno.Mobile.Networking;
using Torbeno.Mobile.NorroTor;
using System.Reactive.Subjects;
using ServiceStack.Text;

namespace Torbeno.Mobile.SyncJobs
{
    public class TreeBaseSyncJob : SyncJobBase
    {
        public TreeBaseSyncJob(CancellationToken ct, Func<AuthorizationParameters, AuthorizationParameters2FA, IHttpClient> httpFactory, INetworking network, ITextSerializer serializer, Space space, ICatalog catalog, UserSystemInfo usi, AppState state) : base(ct, httpFactory, network, serializer, space, catalog, usi, state) {
        }

        public override Task<bool> IsEnabledAsync()
        {
            return Task.FromResult(true);
        }

        public override async Task ExecuteAsync(bool skipNonEssentials)
        {
            UserMessages.OnNext(Catalog.GetString("Hole TreeBase-Daten"));
            // Each run requests its own session key before the TreeBase request.
            var sessionKey = await OnlineDataSource.GetSyncSessionKey();

            var res = await OnlineDataSource.GetTreeBaseData(sessionKey);

            // A null result is treated as an authentication failure, and the "Fertig" message is
            // then never posted.
            if (res == null)
                throw new AuthenticationException();

            UserMessages.OnNext(Catalog.GetString("Fertig"));
        }
    }
}
