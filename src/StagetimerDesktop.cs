/*
 * A stagetimer desktop app found by Discovery.ProbeStagetimer. The probe only accepts an app that
 * answers the v1 API, so ApiV1 is set for every one found.
 */
namespace Timeroverlay
{
    class StagetimerDesktop
    {
        public string Host;
        public int Port;
        public bool ApiV1 = true;

        /// <summary>Host and port as the stagetimerServer setting takes them.</summary>
        public string Address { get { return Host + ":" + Port; } }
        public string Label { get { return "Stagetimer (" + Address + ")"; } }
    }
}
