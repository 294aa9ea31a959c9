/*
 * Finds stage-timer servers on the local IPv4 network. LocalIPv4 lists the machine's own
 * addresses, and Scan picks a few likely host addresses in the /24 around each one. Every host is
 * then probed on two ports in throttled batches. Each probe first tests the TCP port with
 * PortOpen, then Probe or ProbeStagetimer confirms the service over HTTP using one shared
 * HttpClient. Results are kept once per host and ordered numerically by address through
 * CompareHosts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Timeroverlay
{
    // Scans the local IPv4 subnet(s) (parallel TCP connect probes,
    // throttled) for Ontime / stagetimer-desktop servers.
    internal static partial class Discovery
    {
        /// <summary>
        /// Each batch of up to this many probe tasks must finish before the next batch starts, so
        /// this caps how many connections are open at once and also sets how often progress is
        /// reported.
        /// </summary>
        public const int MaxConcurrentProbes = 64;

        static uint ToUInt(System.Net.IPAddress a)
        { byte[] b = a.GetAddressBytes(); return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3]; }
        public static string IpString(uint v) { return ((v >> 24) & 255) + "." + ((v >> 16) & 255) + "." + ((v >> 8) & 255) + "." + (v & 255); }

        // Returns (interface name, own address, subnet mask). Skips loopback and
        // tunnel interfaces as well as link-local addresses.
        public static List<Tuple<string, uint, uint>> LocalIPv4()
        {
            var res = new List<Tuple<string, uint, uint>>();
            try
            {
                foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                    if (ni.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;
                    if (ni.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Tunnel) continue;
                    foreach (var ua in ni.GetIPProperties().UnicastAddresses)
                    {
                        if (ua.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork || ua.IPv4Mask == null) continue;
                        uint o = ToUInt(ua.Address), m = ToUInt(ua.IPv4Mask);
                        // A top 16 bits value of 0xA9FE means 169.254.x.x, and a zero mask gives
                        // no usable network.
                        if ((o >> 16) == 0xA9FE /*169.254*/ || m == 0) continue;
                        res.Add(Tuple.Create(ni.Name, o, m));
                    }
                }
            }
            catch (Exception) { }
            // Any failure while enumerating interfaces returns only the addresses gathered so far,
            // possibly none, and then Scan probes no hosts.
            return res;
        }

        static int CompareHosts(string a, string b)
        {
            System.Net.IPAddress pa, pb;
            if (System.Net.IPAddress.TryParse(a, out pa) && System.Net.IPAddress.TryParse(b, out pb) && pa.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && pb.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) return ToUInt(pa).CompareTo(ToUInt(pb));
            return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
        }

        public class Result
        {
            public List<OntimeServer> Servers = new List<OntimeServer>();
            public List<StagetimerDesktop> Stagetimers = new List<StagetimerDesktop>();
            public string Info = string.Empty;
        }

        public static async Task<bool> PortOpen(string host, int port, int ms)
        {
            try
            {
                using (var t = new System.Net.Sockets.TcpClient())
                {
                    var task = t.ConnectAsync(host, port);
                    // If the delay wins the race, the connect is abandoned and false is returned;
                    // leaving the using block disposes the client and closes the socket.
                    if (await Task.WhenAny(task, Task.Delay(ms)) != task) return false;
                    return t.Connected;
                }
            }
            catch (Exception) { return false; }
        }
        public static async Task<OntimeServer> Probe(string host, int port, HttpClient c)
        {
            // A JSON payload string from /api/version marks a newer server and becomes its
            // Version.
            var r = await Http.Get(c, "http://" + host + ":" + port + "/api/version");
            var j = r.Item1 == null ? null : Json.Parse(r.Item1);
            string pay = Json.Str(j, "payload");
            if (pay != null) return new OntimeServer { Host = host, Port = port, V1 = false, Version = pay };
            // The legacy /ontime/info check runs only when the second element of the first reply
            // is true; a serverPort number there marks a 1.x server.
            if (!r.Item2) return null;
            var r2 = await Http.Get(c, "http://" + host + ":" + port + "/ontime/info");
            if (r2.Item1 != null) { var j2 = Json.Parse(r2.Item1); if (Json.Num(j2, "serverPort") != null) return new OntimeServer { Host = host, Port = port, V1 = true, Version = "1.x" }; }
            return null;
        }
        public static async Task<StagetimerDesktop> ProbeStagetimer(string host, int port, HttpClient c)
        {
            try
            {
                var r = await Http.Get(c, "http://" + host + ":" + port + "/v1/time/focused");
                if (r.Item1 == null) return null;
                // Only a JSON object holding a current key counts as a stagetimer desktop; the
                // key's value is never read.
                var j = Json.Parse(r.Item1); if (j == null || !j.ContainsKey("current")) return null;
                return new StagetimerDesktop { Host = host, Port = port };
            }
            catch (Exception) { return null; }
        }
    }
}
