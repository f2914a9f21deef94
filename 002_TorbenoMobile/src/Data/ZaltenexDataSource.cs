/*
 * Keeps retrieved results in a static dictionary keyed by local path, so repeated reads of the
 * same path from any data source instance skip the base retrieval until the cache is cleared. A
 * reader-writer lock lets lookups run in parallel while writes and clearing run alone. Two Size
 * helpers test whether a size fills given bounds along one axis and scale a size to fit inside
 * bounds.
 */
using Torbeno.Interface;
using Torbeno.Mobile.Networking;
using Torbeno.Mobile.NorroTor;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;

namespace Torbeno.Mobile.Data {
    public sealed class ZaltenexDataSource : ZaltenexDataSourceBase {
        /// <summary>
        /// Static and shared by every instance, so one instance's results serve all others; read
        /// lock for lookups, write lock for inserts and clears.
        /// </summary>
        private static readonly ReaderWriterLockSlim cacheLock = new ReaderWriterLockSlim();
        private static readonly Dictionary<string, object> cache = new Dictionary<string, object>();

        public ZaltenexDataSource(Func<AuthorizationParameters, AuthorizationParameters2FA, IHttpClient> httpFactory, INetworking network, ITextSerializer serializer, Space space, RetrievalMode mode, UserSystemInfo usi, AppState state) : base(httpFactory, network, serializer, space, mode, usi, state) {
        }

        /// <summary>
        /// After clearing, every path goes back through the base retrieval once before it is cached
        /// again.
        /// </summary>
        public static void ClearCaches() {
            cacheLock.EnterWriteLock();
            try {
                cache.Clear();
            } finally {
                cacheLock.ExitWriteLock();
            }
        }

        protected override async Task<T> RetrieveAsync<T>(int apiVersion, bool readLocal, string localPath, Func<Task<Stream>> local, Func<Task<Stream>> remote, bool throwOnEmptyRemoteResponse) {
            if (readLocal && localPath != null) {
                var cache = GetCacheEntry(localPath);
                if (cache != null) {
					// For a reference T the default is null, so any non-null entry is returned.
					// For a value type, a cached value equal to its default (false, 0) is not
					// used, and retrieval runs again.
					if (!cache.Equals(default(T))) {
                        return (T)cache;
					}
                }
            }

            var result = await base.RetrieveAsync<T>(apiVersion, readLocal, localPath, local, remote, throwOnEmptyRemoteResponse);

            // Stored even when readLocal is false, so a remote fetch refreshes the entry for later
            // local reads; a null result is stored too, but the lookup ignores null entries.
            if (localPath != null) {
                WriteCacheEntry(localPath, result);
            }

            return result;
        }

        private void WriteCacheEntry(string localPath, object result) {
            cacheLock.EnterWriteLock();
            try {
                cache[localPath] = result;
            } finally {
                cacheLock.ExitWriteLock();
            }
        }

        private object GetCacheEntry(string localPath) {
            object result;
            cacheLock.EnterReadLock();
            try {
                // A missing key leaves result null, which the caller treats as a cache miss.
                cache.TryGetValue(localPath, out result);
            } finally {
                cacheLock.ExitReadLock();
            }
            return result;
        }
	}


    public static class SizeExt {
		public static bool MatchesBoundsMaximally(this Size size, Size bounds) {
			// True when one side matches exactly and the other fits: 200x150 in 200x200 is true,
			// 150x150 is false.
			return (size.Width == bounds.Width && size.Height <= bounds.Height) || (size.Height == bounds.Height && !(size.Width > bounds.Width));
        }

		/// <summary>
		/// Uses the smaller ratio so both sides fit while the aspect is kept: 400x300 into 200x200
		/// gives ratios 0.5 and 0.667, uses 0.5, and returns 200x150.
		/// </summary>
		public static Size Scale(this Size size, Size bounds) {
			double resizeScaleX = (double)bounds.Width / (double)size.Width;
			double resizeScaleY = (double)bounds.Height / (double)size.Height;
			double resizeScale = resizeScaleX < resizeScaleY ? resizeScaleX : resizeScaleY;
			return new Size((int)Math.Round((size.Width * resizeScale)), (int)Math.Round((size.Height * resizeScale)));
		}
	}
}
