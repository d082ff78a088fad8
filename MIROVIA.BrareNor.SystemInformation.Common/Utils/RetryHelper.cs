/*
 * Runs an action repeatedly until it succeeds or RetryMaxCount tries are used, waiting
 * RetryInterval between tries. Execute blocks with Thread.Sleep and the async versions use
 * Task.Delay; the untyped async version wraps its action to reuse the typed one. Failures never
 * propagate, so callers check LastException afterwards. CurrentRetryCount and LastException are
 * instance state reset at the start of each call, so one instance tracks one run at a time.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MIROVIA.BrareNor.SystemInformation.Common.Utils
{
    /// <summary>
    /// 処理を失敗時に再試行するクラス。例外はスローせず LastException に残す。
    /// RetryMaxCount は試行回数（3 なら 3 回、0 以下なら 1 回だけ試行）。
    /// </summary>
    public class RetryHelper
    {
        /// <summary>最大試行回数</summary>
        public int RetryMaxCount { get; set; } = 3;

        /// <summary>再試行までの待ち時間（ミリ秒）</summary>
        public int RetryInterval { get; set; } = 1000;

        /// <summary>現在の再試行回数（初回は 0）</summary>
        public int CurrentRetryCount { get; private set; }

        /// <summary>最後の試行で発生した例外（成功時は null）</summary>
        public Exception LastException { get; private set; }

        public void Execute(Action action)
        {
            // Example with RetryMaxCount 3: tries run at counts 0, 1 and 2, with two waits between
            // them.
            for (Begin(); ; CurrentRetryCount++)
            {
                try
                {
                    action();
                    LastException = null;
                    return;
                }
                catch (Exception ex)
                {
                    LastException = ex;
                }
                // No wait follows the last failed try; LastException then holds that try's
                // exception.
                if (IsLastTry()) { return; }
                Thread.Sleep(RetryInterval);
            }
        }

        public async Task ExecuteAsync(Func<Task> action)
        {
            // The wrapper returns null so the typed loop can be reused, and the result is
            // discarded.
            await ExecuteAsync<object>(async () => { await action(); return null; });
        }

        public async Task<T> ExecuteAsync<T>(Func<Task<T>> action)
        {
            for (Begin(); ; CurrentRetryCount++)
            {
                try
                {
                    var result = await action();
                    LastException = null;
                    return result;
                }
                catch (Exception ex)
                {
                    LastException = ex;
                }
                // When every try fails, default(T), such as null or 0, is returned. A caller can
                // only tell this from a real default result by checking LastException.
                if (IsLastTry()) { return default(T); }
                await Task.Delay(RetryInterval);
            }
        }

        private void Begin()
        {
            CurrentRetryCount = 0;
            LastException = null;
        }

        private bool IsLastTry()
        {
            // Count plus one is the number of tries made so far. With RetryMaxCount 0 or less this
            // is true after the first try, so exactly one try runs.
            return CurrentRetryCount + 1 >= RetryMaxCount;
        }
    }
}
