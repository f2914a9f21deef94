/*
 * Provides a non-reentrant async mutual-exclusion lock over a one-count SemaphoreSlim. LockAsync
 * yields a shared disposable whose Dispose releases the semaphore, for use in using blocks.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Torbeno.Mobile.NorroTor
{
	public sealed class AsyncLockSlim
	{
		private readonly Task<IDisposable> m_releaser;
		private readonly SemaphoreSlim m_semaphore = new SemaphoreSlim(1, 1);

		public AsyncLockSlim()
		{
			m_releaser = Task.FromResult((IDisposable)new Releaser(this));
		}

		public Task<IDisposable> LockAsync()
		{
			// An uncontended wait completes synchronously and returns the cached task; otherwise
			// the continuation hands back the same releaser.
			Task wait = m_semaphore.WaitAsync();
			if (wait.IsCompleted)
				return m_releaser;

			return wait.ContinueWith(
				(_, state) => (IDisposable)state,
				m_releaser.Result,
				CancellationToken.None,
				TaskContinuationOptions.ExecuteSynchronously,
				TaskScheduler.Default);
		}

		private sealed class Releaser : IDisposable
		{
			private readonly AsyncLockSlim m_toRelease;
			internal Releaser(AsyncLockSlim toRelease) { m_toRelease = toRelease; }
			public void Dispose() { m_toRelease.m_semaphore.Release(); }
		}
	}
}
