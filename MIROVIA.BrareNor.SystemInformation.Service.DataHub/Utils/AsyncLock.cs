/*
 * Mutual exclusion that can be awaited, built from one SemaphoreSlim with a single slot and a
 * disposable releaser that frees the slot. Callers await LockAsync, run their work and dispose the
 * returned object, typically with using. The lock is not reentrant, so awaiting it again while
 * holding it never completes, and disposing one releaser twice exceeds the semaphore's maximum of
 * 1 and throws.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MIROVIA.BrareNor.SystemInformation.Service.DataHub.Utils
{
    /// <summary>
    /// ロッククラス
    /// </summary>
    internal class AsyncLock
    {
        /// <summary>
        /// ディスポーザブルの基底タスクのクラス
        /// </summary>
        private readonly Task<IDisposable> _releaser;
        /// <summary>
        /// セマフォスリム
        /// </summary>
        /// <remarks>ロックに使用する。</remarks>
        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public AsyncLock()
        {
            // One releaser task is created here and reused for every acquisition, so no new
            // releaser is built per lock.
            _releaser = Task.FromResult((IDisposable)new Releaser(this));
        }

        /// <summary>
        /// 解放クラス
        /// </summary>
        private sealed class Releaser : IDisposable
        {
            /// <summary>
            /// ロッククラス
            /// </summary>
            private readonly AsyncLock _toRelease;

            /// <summary>
            /// コンストラクタ
            /// </summary>
            /// <param name="toRelease">ロッククラス</param>
            internal Releaser(AsyncLock toRelease) { _toRelease = toRelease; }

            /// <summary>
            /// dispose
            /// </summary>
            public void Dispose() { _toRelease._semaphore.Release(); }
        }

        /// <summary>
        /// ロック関数
        /// </summary>
        /// <returns>ディスポーザブルの非同期タスクが返却されます。</returns>
        public Task<IDisposable> LockAsync()
        {
            var wait = _semaphore.WaitAsync();
            // When WaitAsync finished at once the cached task is returned; otherwise a
            // continuation hands out the same releaser once the slot is granted.
            return wait.IsCompleted ?
                _releaser :
                wait.ContinueWith((_, state) => (IDisposable)state,
                    _releaser.Result, CancellationToken.None,
                    TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }
    }
}
