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
    static uint ToUInt(System.Net.IPAddress a) {
      var b = a.GetAddressBytes();
      // Builds a big-endian value, so the first octet becomes the highest byte and masks can be
      // applied with plain bit operations.
      return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
    }
    public static string IpString(uint v) { return (v >> 24 & 255) + "." + (v >> 16 & 255) + "." + (v >> 8 & 255) + "." + (v & 255); }
    // (Schnittstelle, Adresse, Subnetzmaske) je angeschlossenem IPv4-Netz — Loopback-
    // und Tunnel-Adapter werden übersprungen.
    public static System.Collections.Generic.List<Tuple<string, uint, uint>> LocalIPv4() {
      var outL = new System.Collections.Generic.List<Tuple<string, uint, uint>>();
      try {
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces()) {
          if (ni.OperationalStatus != OperationalStatus.Up) continue;
          if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback || ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
          foreach (var ua in ni.GetIPProperties().UnicastAddresses) {
            if (ua.Address.AddressFamily != AddressFamily.InterNetwork || ua.IPv4Mask == null) continue;  // kein IPv4/keine Maske
            uint ip = ToUInt(ua.Address); uint mask = ToUInt(ua.IPv4Mask);
            // 169.254.x.x addresses have no DHCP network behind them, and a zero mask would make
            // the whole address space a single network.
            if ((ip >> 16) == 0xA9FE || mask == 0) continue;  // 169.254.x Link-Local, Maske 0
            outL.Add(Tuple.Create(ni.Name, ip, mask));
          }
        }
      } catch (System.Exception) {}
      return outL;
    }
    public class Result { public System.Collections.Generic.List<OntimeServer> Servers = new System.Collections.Generic.List<OntimeServer>(); public System.Collections.Generic.List<StagetimerDesktop> Stagetimers = new System.Collections.Generic.List<StagetimerDesktop>(); public string Info = string.Empty; }

    // Offener Port?
    public static async Task<bool> PortOpen(string host, int port, int ms) {
      try {
        using (var tcp = new TcpClient()) {
          var t = tcp.ConnectAsync(host, port);
          // On timeout the pending connect is abandoned and the client is disposed, which ends it.
          if (await Task.WhenAny(t, Task.Delay(ms)) != t) return false;
          return tcp.Connected;
        }
      } catch (System.Exception) { return false; }
    }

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

    // Antwortet dort ein Ontime-Server? /api/version → { payload: ... };
    // sonst (ontime1) /ontime/info prüfen.
    public static async Task<OntimeServer> Probe(string host, int port, HttpClient c) {
      var r = await Http.Get(c, "http://" + host + ":" + port + "/api/version");
      var j = r.Item1 == null ? null : Json.Parse(r.Item1);
      var payload = Json.Str(j, "payload");
      if (payload != null) return new OntimeServer { Host = host, Port = port, V1 = false, Version = payload };
      // Without a payload the second request is tried only when the version call itself did not
      // fail.
      if (!r.Item2) return null;  // nichts/Fehler dort
      r = await Http.Get(c, "http://" + host + ":" + port + "/ontime/info");
      if (r.Item1 != null && Json.Num(Json.Parse(r.Item1), "serverPort") != null)
        return new OntimeServer { Host = host, Port = port, V1 = true, Version = "1.x" };
      return null;
    }

    // Alle Adressen in allen angeschlossenen Netzen + auf dieser Maschine (nach Ontime
    // UND Stagetimer durchsucht).
    public static async Task<Result> Scan(int port, int stagetimerPort, Action<double> progress, CancellationToken ct) {
      var nets = LocalIPv4();
      var hostSet = new System.Collections.Generic.List<string> { "127.0.0.1" };
      var netInfo = new System.Collections.Generic.List<string>();
      foreach (var t in nets) {
        uint ip = t.Item2; uint mask = t.Item3 | 0xFFFFF000;  // höchstens /20 durchsuchen
        uint net = ip & mask; uint bcast = net | ~mask;
        // A /31 or /32 mask leaves no address between network and broadcast, so the interface is
        // skipped.
        if (bcast <= net + 1) continue;  // keine Host-Adressen
        uint near = ip & 0xFFFFFF00;
        var hostsInNet = new System.Collections.Generic.List<uint>();
        for (uint h = net + 1; h < bcast; h++) if (h != ip) hostsInNet.Add(h);  // eigene Adresse auslassen
        // Nachbarn im eigenen /24 zuerst
        hostSet.AddRange(hostsInNet.Where(h => (h & 0xFFFFFF00) == near).Concat(hostsInNet.Where(h => (h & 0xFFFFFF00) != near)).Select(IpString));
        netInfo.Add(t.Item1 + " " + IpString(ip) + ": " + IpString(net + 1) + " – " + IpString(bcast - 1));
      }
      // Overlapping interfaces can yield the same address twice; Distinct keeps the first
      // position, so the near-first order survives.
      hostSet = hostSet.Distinct().ToList();
      if (nets.Count == 0) netInfo.Add(L10n.T("Kein Netzwerk gefunden – nur dieser PC wird geprüft", new object[0]));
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
      servers.Info = string.Join("\n", netInfo) + "\n" + L10n.T("%d Adressen geprüft, %d Ontime gefunden", new object[] { hostSet.Count, servers.Servers.Count })
        + (servers.Stagetimers.Count > 0 ? ", " + L10n.T("%d Stagetimer gefunden", new object[] { servers.Stagetimers.Count }) : string.Empty);
      return servers;
    }
  }
}
