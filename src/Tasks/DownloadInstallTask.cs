/*
 * Runs in two phases through AppUpgradeTask. OnPreWork first queries the service for the single
 * module, and only when the reply contains an entry for it does the base go on to download and
 * install with the stored install arguments.
 */
using System.Collections.Generic;

namespace Syromex.UpgradeWrap.Tasks
{
    /// <summary>
    /// Asks the update service about one module, then downloads and installs what it offers.
    /// </summary>
    class DownloadInstallTask : AppUpgradeTask
    {
        private string language;
        private string sku;
        private string moduleId;
        private int requestTimeOutSec;

        public DownloadInstallTask(string app_id, string language, string sku, string moduleId, string installArguments,
            string portPath, int requestTimeOutSec, int downloadTimeOutSec, bool bDebug)
            : base(app_id, null, installArguments, portPath, downloadTimeOutSec, bDebug)
        {
            this.language = language;
            this.sku = sku;
            this.moduleId = moduleId;
            this.requestTimeOutSec = requestTimeOutSec;
        }

        protected override bool OnPreWork()
        {
            // ExecuteTask runs the query as a child task, so its progress feeds this task's
            // progress and a cancelled query cancels this task.
            var queryTask = new WASNewUpgradeTask(app_id, language, sku,
                new Dictionary<string, string> { { moduleId, "0.0.0" } }, requestTimeOutSec, false);
            if (!ExecuteTask(queryTask) || queryTask.UpgradeInfos == null)
            {
                return false;
            }
            // upgradeInfo is a base-class field; it stays null when the reply lacks this module,
            // and returning false then stops the task before any download.
            upgradeInfo = queryTask.UpgradeInfos.Find(info => info.module_id == moduleId);
            return upgradeInfo != null;
        }
    }
}
