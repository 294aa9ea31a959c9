using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Timeroverlay {
  // Findet ontime-PCs (und Stagetimer) im Netz — ohne IP-Eingabe: jedes angeschlossene
  // Netz wird durchsucht, Treffer werden über ihren Versionsendpunkt bestätigt. So braucht
  // man die Adresse vom Bühnen-PC nicht abzutippen.
  internal static partial class Discovery {
    // Port offen → HTTP-Request.
    static async Task<OntimeServer> ScanOntime(string host, int port) {
      if (!await PortOpen(host, port, 600)) return null;
      return await Probe(host, port, Http.Scan);
    }

    // Stagetimer-Desktop — eigener Client-Typ.
    static async Task<StagetimerDesktop> ScanStagetimer(string host, int port) {
      if (!await PortOpen(host, port, 600)) return null;
      return await ProbeStagetimer(host, port, Http.Scan);
    }

    // Alle Adressen in allen angeschlossenen Netzen + auf dieser Maschine (nach Ontime
    // UND Stagetimer durchsucht).
    public static async Task<Result> Scan(int port, int stagetimerPort, Action<double> progress, CancellationToken ct) {
      var nets = LocalIPv4();
      var hostSet = new List<string> { "127.0.0.1" };
      var netInfo = new List<string>();
      foreach (var t in nets) {
        uint ip = t.Item2; uint mask = t.Item3 | 0xFFFFF000;  // höchstens /20 durchsuchen
        uint net = ip & mask; uint bcast = net | ~mask;
        // A /31 or /32 mask leaves no address between network and broadcast, so the interface is
        // skipped.
        if (bcast <= net + 1) continue;  // keine Host-Adressen
        uint near = ip & 0xFFFFFF00;
        var hostsInNet = new List<uint>();
        for (uint h = net + 1; h < bcast; h++) if (h != ip) hostsInNet.Add(h);  // eigene Adresse auslassen
        // Nachbarn im eigenen /24 zuerst
        hostSet.AddRange(hostsInNet.Where(h => (h & 0xFFFFFF00) == near).Concat(hostsInNet.Where(h => (h & 0xFFFFFF00) != near)).Select(IpString));
        netInfo.Add(t.Item1 + " " + IpString(ip) + ": " + IpString(net + 1) + " – " + IpString(bcast - 1));
      }
      // Overlapping interfaces can yield the same address twice; Distinct keeps the first
      // position, so the near-first order survives.
      hostSet = hostSet.Distinct().ToList();
      if (nets.Count == 0) netInfo.Add(L10n.T("Kein Netzwerk gefunden – nur dieser PC wird geprüft"));
      var servers = new Result();
      int CONC = 128;  // Adressen je Durchgang
      for (int start = 0; start < hostSet.Count; start += CONC) {
        // Cancellation is only checked between batches, and whatever was already found is still
        // returned.
        if (ct.IsCancellationRequested) break;
        // Progress is reported before each batch, so it runs from 0 up to just below 1 and only
        // the final call reaches 1.0.
        progress((double)start / hostSet.Count);
        var batch = hostSet.Skip(start).Take(CONC).ToList();
        var jobs = batch.Select(h => ScanOntime(h, port)).ToList();
        var sjobs = batch.Select(h => ScanStagetimer(h, stagetimerPort)).ToList();
        // Both probes of a batch run together, at most 256 connection attempts at once; the next
        // batch waits until every one has finished.
        await Task.WhenAll(jobs.Cast<Task>().Concat(sjobs));
        servers.Servers.AddRange(jobs.Select(t => t.Result).Where(s => s != null));
        servers.Stagetimers.AddRange(sjobs.Select(t => t.Result).Where(s => s != null));
      }
      progress(1.0);
      servers.Servers.Sort((a, b) => CompareHosts(a.Host, b.Host));
      servers.Stagetimers.Sort((a, b) => CompareHosts(a.Host, b.Host));
      servers.Info = string.Join("\n", netInfo) + "\n" + L10n.T("%d Adressen geprüft, %d Ontime gefunden", hostSet.Count, servers.Servers.Count)
        + (servers.Stagetimers.Count > 0 ? ", " + L10n.T("%d Stagetimer gefunden", servers.Stagetimers.Count) : string.Empty);
      return servers;
    }
  }
}
