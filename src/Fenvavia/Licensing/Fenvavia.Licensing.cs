/*
 * Verifies license codes with an Ed25519 public key and derives a per-computer ID. A personal code
 * carries only a signature over a message rebuilt from the normalised name and e-mail, so it works
 * only with matching data. A master code carries a payload of product, label and expiry plus a
 * signature over it. Callers clean, classify and verify codes here, and read expiry through
 * IsExpired and DisplayDate.
 */
using Microsoft.Win32;
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Fenvavia.Licensing
{
    // DEITSCH: Lizenzen mit Ed25519-Signatur; in der App steckt nur der öffentliche Schlüssel.
    // Persönliche Lizenz: MWP1-<base64url(sig)>, signiert über
    //   fenvavia-license|v2|<produkt-id>|personal|<name>|<email>
    // Master-Lizenz: MWM1-<base64url(payload)>.<base64url(sig)>, payload = produkt-id|bezeichnung|ablaufdatum (JJJJ-MM-TT),
    //   signiert über fenvavia-license|v2|master|<payload>
    // ENGLISH: Licenses with an Ed25519 signature; the app holds only the public key.
    // Personal (name-bound) license: MWP1-<base64url(sig)>, signed over
    //   fenvavia-license|v2|<product-id>|personal|<name>|<email>
    // Master license: MWM1-<base64url(payload)>.<base64url(sig)>, payload = product-id|label|expiry (YYYY-MM-DD),
    //   signed over fenvavia-license|v2|master|<payload>
    static class FenvaviaLicense
    {
        public const string PublicKeyBase64 = "w7xaC5+ZBE7asUEzCjWy1j4QcSClMi1d/1U/ad+Hbb4=";
        public const string PersonalPrefix = "MWP1-";
        public const string MasterPrefix = "MWM1-";

        public static string NormEmail(string e) { return (e ?? string.Empty).Trim().ToLowerInvariant(); }
        /// <summary>
        /// Splits on any whitespace and rejoins with single spaces in lower case, so "  A   B "
        /// becomes "a b".
        /// </summary>
        public static string NormName(string n)
        {
            return string.Join(" ", (n ?? string.Empty).Split(new char[0], StringSplitOptions.RemoveEmptyEntries)).ToLowerInvariant();
        }
        public static string Clean(string code) { return new string((code ?? string.Empty).Where(c => !char.IsWhiteSpace(c)).ToArray()); }

        /// <summary>
        /// Maps the URL-safe alphabet back and pads to a multiple of four; malformed input gives
        /// null rather than an exception.
        /// </summary>
        private static byte[] FromBase64Url(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            while (s.Length % 4 != 0) s += "=";
            try { return Convert.FromBase64String(s); } catch (FormatException) { return null; }
        }

        private static bool Verify(byte[] sig, string msg)
        {
            // Ed25519 signatures are 64 bytes, so any other length fails before the key is used.
            if (sig == null || sig.Length != 64) return false;
            return Ed25519.Verify(sig, Encoding.UTF8.GetBytes(msg), Convert.FromBase64String(PublicKeyBase64));
        }

        /// <summary>
        /// Case-insensitive prefix test on the code with whitespace removed.
        /// </summary>
        public static bool IsMaster(string code) { return Clean(code).ToUpperInvariant().StartsWith(MasterPrefix); }

        public static bool IsValidPersonal(string code, string product, string name, string email)
        {
            string c = Clean(code);
            // Rejects a wrong prefix, an empty normalised name or an e-mail without "@" before
            // anything is decoded.
            if (!c.ToUpperInvariant().StartsWith(PersonalPrefix) || NormName(name).Length == 0 || !(email ?? string.Empty).Contains("@")) return false;
            byte[] sig = FromBase64Url(c.Substring(PersonalPrefix.Length));
            return Verify(sig, "fenvavia-license|v2|" + product + "|personal|" + NormName(name) + "|" + NormEmail(email));
        }

        public static MasterInfo Master(string code)
        {
            if (!IsMaster(code)) return null;
            // Splits at the first dot only, into payload and signature.
            string[] parts = Clean(code).Substring(MasterPrefix.Length).Split(new[] { '.' }, 2);
            if (parts.Length != 2) return null;
            byte[] payload = FromBase64Url(parts[0]);
            if (payload == null) return null;
            string body;
            // Strict UTF-8 decoding throws on invalid bytes, and that exception is turned into
            // null.
            try { body = new UTF8Encoding(false, true).GetString(payload); } catch (Exception) { return null; }
            if (!Verify(FromBase64Url(parts[1]), "fenvavia-license|v2|master|" + body)) return null;
            string[] f = body.Split('|');
            // Exactly three fields are required, so a label containing "|" makes the code
            // unusable.
            return f.Length == 3 ? new MasterInfo { Product = f[0], Label = f[1], Expires = f[2] } : null;
        }

        public static bool IsExpired(string expires)
        {
            DateTime d;
            // An unparseable date counts as expired.
            if (!DateTime.TryParseExact(expires ?? string.Empty, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return true;
            // Valid through the whole expiry day in local time: a code ending on day D expires at
            // the midnight that starts the next day.
            return DateTime.Now >= d.AddDays(1); // gilt bis zum Ende des Ablauftags
        }

        public static string DisplayDate(string expires)
        {
            DateTime d;
            // Shows the date in the current culture's short format, or the raw text if it does not
            // parse.
            return DateTime.TryParseExact(expires ?? string.Empty, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? d.ToShortDateString() : expires;
        }

        public static string MachineID(string salt)
        {
            string guid = null;
            try
            {
                using (RegistryKey k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey c = k.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    guid = c == null ? null : c.GetValue("MachineGuid") as string;
            }
            catch (Exception) { }
            if (string.IsNullOrEmpty(guid)) guid = Environment.MachineName;
            // Takes the SHA-256 of salt and machine GUID as upper-case hex and keeps its first 9
            // characters after "W", giving a 10-character ID. The machine name stands in when the
            // GUID cannot be read.
            return "W" + Hex(Sha256(salt + "|" + guid)).ToUpperInvariant().Substring(0, 9);
        }

        public static byte[] Sha256(string s) { using (var h = SHA256.Create()) return h.ComputeHash(Encoding.UTF8.GetBytes(s)); }
        public static string Hex(byte[] b) { return string.Concat(b.Select(x => x.ToString("x2"))); }
    }

    class MasterInfo
    {
        public string Product;
        public string Label;
        public string Expires;
    }
}
