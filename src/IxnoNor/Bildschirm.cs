/*
 * Wraps user32 DPI calls: Dpi reads the DPI of a window's monitor with 96 as the fallback,
 * Skaliert turns design sizes given at 96 DPI into pixels for that window, and BewusstseinName
 * reports the thread's DPI mode as text.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace IxnoNor
{
    /// <summary>
    /// Bildschirm-Bewusstsein: DPI des Monitors, Maßumrechnung auf echte
    /// Pixel, und der DPI-Modus des Prozesses für die Diagnose.
    /// </summary>
    internal static class Bildschirm
    {
        [DllImport("user32.dll")]
        private static extern uint GetDpiForWindow(IntPtr fenster);

        [DllImport("user32.dll")]
        private static extern IntPtr GetThreadDpiAwarenessContext();

        [DllImport("user32.dll")]
        private static extern uint GetAwarenessFromDpiAwarenessContext(IntPtr k);

        [DllImport("user32.dll")]
        private static extern bool AreDpiAwarenessContextsEqual(IntPtr a, IntPtr b);

        /// <summary>DPI des Monitors, auf dem das Fenster liegt (unter 48 oder unbekannt: 96).</summary>
        public static int Dpi(IntPtr fenster)
        {
            try
            {
                // A result below 48, including 0, falls back to 96, and so does a call that
                // throws.
                uint wert = GetDpiForWindow(fenster);
                return wert >= 48 ? (int)wert : 96;
            }
            catch { return 96; }
        }

        /// <summary>Entwurfsmaße in echte Pixel umrechnen.</summary>
        public static Size Skaliert(IntPtr fenster, int breite, int hoehe)
        {
            int dpi = Dpi(fenster);
            // Multiplying before dividing keeps integer precision: 480 × 220 becomes 720 × 330 at
            // 144 DPI and 600 × 275 at 120 DPI.
            return new Size(breite * dpi / 96, hoehe * dpi / 96);
        }

        /// <summary>
        /// Der DPI-Modus des aktuellen Threads, als Text für die Diagnose.
        /// </summary>
        public static string BewusstseinName()
        {
            try
            {
                // The thread's context is reduced to an awareness number; 0 to 3 have names, any
                // other number gives unbekannt, and a failed call gives nicht abfragbar. V2 has the
                // awareness number 2 as well, so it is found by comparing with its context (-4).
                IntPtr kontext = GetThreadDpiAwarenessContext();
                if (AreDpiAwarenessContextsEqual(kontext, Program.ProMonitorV2)) return "PER_MONITOR_AWARE_V2 (richtig)";
                uint modus = GetAwarenessFromDpiAwarenessContext(kontext);
                switch (modus)
                {
                    case 0: return "UNAWARE (Windows skaliert nach - falsch für uns)";
                    case 1: return "SYSTEM_AWARE";
                    case 2: return "PER_MONITOR_AWARE";
                    case 3: return "PER_MONITOR_AWARE_V2 (richtig)";
                    default: return "unbekannt";
                }
            }
            catch { return "nicht abfragbar"; }
        }
    }
}
