/*
 * Shared HTTP clients: Poll for reading a connected timer, Scan with a shorter timeout for probing
 * many hosts. Errors never throw to the caller.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace Timeroverlay
{
    static class Http
    {
        public static readonly HttpClient Poll = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
        public static readonly HttpClient Scan = new HttpClient { Timeout = TimeSpan.FromMilliseconds(1500) };

        /// <summary>
        /// Item1 is the body of a successful reply, else null; Item2 tells whether any HTTP
        /// answer came back at all, even an error status.
        /// </summary>
        public static async Task<Tuple<string, bool>> Get(HttpClient c, string url)
        {
            try
            {
                using (HttpResponseMessage r = await c.GetAsync(url).ConfigureAwait(false))
                {
                    if (!r.IsSuccessStatusCode) return Tuple.Create((string)null, true);
                    return Tuple.Create(await r.Content.ReadAsStringAsync().ConfigureAwait(false), true);
                }
            }
            catch (Exception) { return Tuple.Create((string)null, false); }
        }

        /// <summary>
        /// Sends through Poll; a failed connection comes back as status 0 with an empty body.
        /// </summary>
        public static async Task<HttpResponseMessage> SendAsync(HttpRequestMessage rq)
        {
            try { return await Poll.SendAsync(rq).ConfigureAwait(false); }
            catch (Exception)
            {
                return new HttpResponseMessage((HttpStatusCode)0) { Content = new StringContent(string.Empty) };
            }
        }
    }
}
