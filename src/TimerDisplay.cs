/*
 * What the overlay shows at one moment: the time text and its tone, the caption above, the
 * messages below and the optional progress bar. Controller fills one on every tick.
 */
namespace Timeroverlay
{
    class TimerDisplay
    {
        public string Time = string.Empty;
        public Tone Tone = Tone.Idle;
        public string Caption = string.Empty;
        public string Message = string.Empty;
        public bool Blink;
        public string Secondary = string.Empty;
        /// <summary>Elapsed share 0..1, or null for no bar.</summary>
        public double? Progress;
        public BarTone BarTone = BarTone.Normal;
    }
}
