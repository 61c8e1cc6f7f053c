/*
 * Keeps one process-wide tracker, replaced by each Init call, and Instance stays null until Init
 * runs. TrackEvent builds the whole measurement-protocol query on the caller's thread, then posts
 * it from a pool thread, so the caller never waits on the network.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Threading;

namespace Syromex.UpgradeWrap.Helpers {
    /// <summary>
    /// Sends Google Analytics event hits (measurement protocol). Without a tracking id it sends
    /// nothing; a failed hit is only traced.
    /// </summary>
    internal class UpgradeGATracker {
        private const string collectUrl = "https://www.google-analytics.com/collect";
        private readonly string trackingId;
        private readonly string clientId;

        public static UpgradeGATracker Instance { get; private set; }

        private UpgradeGATracker (string trackingId, string clientId) {
            this.trackingId = trackingId;
            // Without a client id, each tracker gets a fresh random GUID, so hits from separate
            // runs count as separate clients.
            this.clientId = string.IsNullOrEmpty (clientId) ? Guid.NewGuid ().ToString () : clientId;
        }

        public static void Init (string trackingId, string clientId) {
            Instance = new UpgradeGATracker (trackingId, clientId);
        }

        public void TrackEvent (string category, string action, string label) {
            if (string.IsNullOrEmpty (trackingId)) return;
            // Every value is URL-escaped; for example, the label "a b" becomes "a%20b".
            // EscapeDataString throws on null, so category, action and label must not be null.
            string data = string.Format ("v=1&tid={0}&cid={1}&t=event&ec={2}&ea={3}&el={4}",
                Uri.EscapeDataString (trackingId), Uri.EscapeDataString (clientId), Uri.EscapeDataString (category),
                Uri.EscapeDataString (action), Uri.EscapeDataString (label));
            // The hit runs after TrackEvent returns. Exceptions are caught inside the work item
            // because an unhandled exception on a pool thread would end the process.
            ThreadPool.QueueUserWorkItem (state => {
                try {
                    using (var client = new WebClient ()) {
                        client.UploadString (collectUrl, data);
                    }
                } catch (Exception ex) {
                    Trace.WriteLine (ex.Message, "UpgradeGATracker.TrackEvent");
                }
            });
        }
    }
}
