/*
 * Checks for a newer ClickOnce deployment of the launcher itself and, when one exists, starts
 * installing it and returns true; no deployment, no update or any exception returns false, with
 * exceptions logged.
 */
namespace welrilin.launcher.Services
{
    using System;
    using System.Threading.Tasks;
    using System.Diagnostics;
    using System.Deployment.Application;

    internal static class ClickOnceService
    {
        private static readonly bool USE_IE = true;

        internal static async Task<bool> UpdateClickOnce(IMyLoggerService logger)
        {
            try
            {
                if (!ApplicationDeployment.IsNetworkDeployed)
                    return false;
                var appDeploy = ApplicationDeployment.CurrentDeployment;
                // CheckForUpdate blocks, so it runs on the thread pool to keep the caller's thread
                // free.
                if (!await Task.Run(() => appDeploy.CheckForUpdate()))
                    return false;

                var succeed = false;
                if (USE_IE)
                {
                    // Keeps the text before the first '#' and appends '?', then opens it in a
                    // minimized Internet Explorer; success means only that the process was
                    // started, not that the update finished.
                    var url = appDeploy.UpdatedApplicationFullName.Split('#')[0] + "?";
                    System.Diagnostics.Process.Start(new ProcessStartInfo() { FileName = "iexplore.exe", Arguments = url, UseShellExecute = true, WindowStyle = ProcessWindowStyle.Minimized, });
                    succeed = true;
                }
                else
                {
                    succeed = await Task.Run(() => appDeploy.Update());
                }
                if (succeed)
                    logger.LogInfo("バージョン更新のため再起動(ClickOnce)");
                return succeed;

            }
            catch (Exception ex)
            {
                logger.LogError(ex, "アプリ更新に失敗しました");
                return false;
            }
        }
    }
}
