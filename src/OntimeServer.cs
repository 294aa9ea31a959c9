/*
 * An Ontime server found by Discovery.Probe: where it answers, whether it speaks the 1.x API, and
 * its version text. Two servers are equal when all of these match.
 */
namespace Timeroverlay
{
    class OntimeServer
    {
        public string Host;
        public int Port;
        public bool V1;
        public string Version = string.Empty;

        public string Label { get { return "Ontime " + Version + " (" + Host + ":" + Port + ")"; } }

        public override bool Equals(object obj)
        {
            OntimeServer o = obj as OntimeServer;
            return o != null && o.Host == Host && o.Port == Port && o.V1 == V1 && o.Version == Version;
        }

        public override int GetHashCode() { return (Host ?? string.Empty).GetHashCode() ^ Port; }
    }
}
