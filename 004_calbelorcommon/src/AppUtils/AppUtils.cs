/*
 * Opens or creates a named mutex and tries to take ownership up to retryCount times. On success it
 * returns the owned mutex, which the caller must ReleaseMutex and Close so another instance can
 * start. Otherwise it closes the mutex and returns null.
 */
using System.Threading;

namespace calbelor.common.AppUtils
{
    public static class AppUtils
    {
        /// <summary>
        /// 名前付きMutexを取得して多重起動を防ぐ
        /// 取得できればそのMutex(所有済み)を、リトライしても取得できなければnullを返す
        /// </summary>
        /// <param name="name">Mutex名</param>
        /// <param name="retryCount">試行回数</param>
        /// <param name="retryWaitMillis">1回あたりの待ち時間(ミリ秒)</param>
        /// <param name="global">trueならマシン全体(Global\)の名前にする</param>
        public static Mutex IsSingleRun(string name, int retryCount, int retryWaitMillis, bool global)
        {
            var mutex = new Mutex(false, (global ? @"Global\" : "") + name);
            // Each pass waits up to retryWaitMillis, so 3 tries of 100 ms give up after about 300
            // ms; a retryCount of 0 or less returns null at once.
            for (int i = 0; i < retryCount; i++)
            {
                try
                {
                    if (mutex.WaitOne(retryWaitMillis))
                    {
                        return mutex;
                    }
                }
                catch (AbandonedMutexException)
                {
                    // 前の所有者が解放せずに終了した: 所有権はこちらに移っている
                    return mutex;
                }
            }
            mutex.Close();
            return null;
        }
    }
}
