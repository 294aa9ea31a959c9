using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Timeroverlay {
    /// <summary>Folgt einer Ontime-Instanz; liefert Event-Dauer + Restzeit fürs Overlay.</summary>
    internal partial class OntimeClient {
        /// <summary>
        /// One network scan for Ontime and stagetimer desktops. With autoConnect the saved host,
        /// or else a single Ontime that is the only timer found, is connected; otherwise, with
        /// offerChoice, OnChoice gets what was found.
        /// </summary>
        private async Task ScanOnce(bool autoConnect, bool offerChoice, CancellationToken ct) {
            Scanning = true;
            ScanProgress = 0;
            var r = await Discovery.Scan(Port, StagetimerClient.DesktopPort, SetScanProgress, ct);
            if (ct.IsCancellationRequested) return;
            Scanning = false;
            Found = r.Servers;
            StagetimersFound = r.Stagetimers;
            ScanInfo = r.Info;
            if (autoConnect) {
                var last = Found.FirstOrDefault(IsLastHost);
                if (last != null) { Connect(last); return; }
                if (Found.Count == 1 && StagetimersFound.Count == 0) { Connect(Found[0]); return; }
            }
            if (offerChoice && Found.Count + StagetimersFound.Count > 0 && OnChoice != null) OnChoice(Found, StagetimersFound);
        }
        private void SetScanProgress(double p) { ScanProgress = p; }
        private bool IsLastHost(OntimeServer s) { return s.Host == LastHost; }
    }
}
