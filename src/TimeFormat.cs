/*
 * Formats a signed millisecond count as a countdown clock string and declares the display tone
 * enums.
 */
using System;

namespace Timeroverlay {
    static class TimeFormat {
        /// <summary>Format milliseconds as MM:SS, or H:MM:SS.</summary>
        public static string Format(double ms) {
            bool neg = ms < 0;
            // Positive values round up and negative ones round down in magnitude, so 1500 ms gives
            // "00:02" and -1500 ms gives "-00:01".
            int s = neg
                ? (int)Math.Floor((-ms) / 1000.0)
                : (int)Math.Ceiling(ms / 1000.0);
            int h = s / 3600;
            int m = (s / 60) % 60;
            int sec = s % 60;
            // Hours show only from 3600 seconds, so 3661000 ms gives "1:01:01".
            string t = h > 0 ? string.Format("{0}:{1:00}:{2:00}", h, m, sec)
                             : string.Format("{0:00}:{1:00}", m, sec);
            return neg ? "-" + t : t;
        }
    }

    enum Tone {
        Running,
        Idle,
        Paused,
        Overtime,
        Demo
    }

    enum BarTone {
        Normal,
        Warning,
        Danger
    }
}
