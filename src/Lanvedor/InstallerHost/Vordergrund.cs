/*
 * Wraps user32 and kernel32 calls for working with another process's top-level windows: listing
 * them, detecting an open dialog or a disabled window, asking them to end as at shutdown, closing
 * them, and bringing one forward or flashing it. Window lists come from EnumWindows callbacks that
 * compare each window's owning process id with pid. Abmelden builds on FensterVon, while
 * Schliessen, Holen and Blinken act on a handle passed in by the caller. Each internal method
 * catches exceptions itself, so on failure callers get an empty or partial list, false, or no
 * effect.
 */
using System;

using System.Collections.Generic;



using System.Runtime.InteropServices;




namespace Lanvedor.InstallerHost

{
    /// <summary>

    /// Fenster eines Prozesses finden, nach vorne holen, blinken lassen oder schließen.

    /// </summary>

    internal static class Vordergrund

    {

        [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);

        [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();

        [DllImport("user32.dll")] private static extern bool AttachThreadInput(uint a, uint b, bool an);

        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr h);

        [DllImport("user32.dll")] private static extern bool BringWindowToTop(IntPtr h);

        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr h, int n);

        [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr h);

        [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr h, IntPtr nach, int x, int y, int cx, int cy, uint f);

        [DllImport("user32.dll")] private static extern bool AllowSetForegroundWindow(int pid);

        [DllImport("user32.dll")] private static extern bool FlashWindowEx(ref FLASHWINFO f);



        [DllImport("user32.dll")] private static extern bool EnumWindows(EnumProc f, IntPtr l);

        [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr h);

        [DllImport("user32.dll")] private static extern IntPtr GetWindow(IntPtr h, uint cmd);

        [DllImport("user32.dll")] private static extern bool PostMessage(IntPtr h, uint msg, IntPtr w, IntPtr l);

        [DllImport("user32.dll")] private static extern IntPtr SendMessageTimeout(IntPtr h, uint msg, IntPtr w, IntPtr l, uint flags, uint timeout, out IntPtr erg);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(IntPtr h, System.Text.StringBuilder s, int n);

        [DllImport("user32.dll")] private static extern bool IsWindowEnabled(IntPtr h);

        /// <summary>
        /// This is the callback signature for EnumWindows; returning false from it stops the
        /// enumeration.
        /// </summary>
        private delegate bool EnumProc(IntPtr h, IntPtr l);



        /// <summary>
        /// The callback returns true, so enumeration covers every top-level window. With
        /// nurSichtbare a window must also be visible and pass the GetWindow check; otherwise every
        /// window of the process is collected. If enumeration throws, the windows gathered so far
        /// are returned.
        /// </summary>
        internal static List<IntPtr> FensterVon(int pid, bool nurSichtbare)

        {

            var liste = new List<IntPtr>();

            try

            {

                EnumWindows(delegate (IntPtr h, IntPtr l)

                {

                    uint p; GetWindowThreadProcessId(h, out p);

                    if ((int)p == pid && (!nurSichtbare || (IsWindowVisible(h) && GetWindow(h, 4) == IntPtr.Zero)))

                        liste.Add(h);

                    return true;

                }, IntPtr.Zero);

            }

            catch

            {

            }

            return liste;

        }



        /// <summary>

        /// Hat der Prozess ein sichtbares Dialogfeld (Klasse #32770) oder ein gesperrtes sichtbares Fenster?

        /// </summary>

        internal static bool DialogOffen(int pid)

        {

            bool ja = false;

            try

            {

                // The first visible window of pid whose class is #32770, or that is disabled, sets
                // ja and returns false, which ends EnumWindows early.
                EnumWindows(delegate (IntPtr h, IntPtr l)

                {

                    uint p; GetWindowThreadProcessId(h, out p);

                    if ((int)p == pid && IsWindowVisible(h))

                    {

                        var s = new System.Text.StringBuilder(64);

                        GetClassName(h, s, 64);

                        if (s.ToString() == "#32770" || !IsWindowEnabled(h))

                        { ja = true; return false; }

                    }

                    return true;

                }, IntPtr.Zero);

            }

            catch { }

            return ja;

        }



        /// <summary>

        /// Meldet alle Fenster des Prozesses ab wie beim Herunterfahren von Windows.

        /// </summary>

        internal static void Abmelden(int pid)

        {

            // Uses every window of the process, visible or not. Each window gets up to 3000 ms to
            // answer WM_QUERYENDSESSION. WM_ENDSESSION with wParam 1 follows only for windows that
            // answered non-zero, so a window that refuses is not told the session ends.
            foreach (IntPtr h in FensterVon(pid, false))

            {

                try

                {

                    IntPtr erg;

                    SendMessageTimeout(h, 0x0011, IntPtr.Zero, new IntPtr(1), 0x0002, 3000, out erg); // WM_QUERYENDSESSION

                    if (erg != IntPtr.Zero)

                        SendMessageTimeout(h, 0x0016, new IntPtr(1), new IntPtr(1), 0x0002, 3000, out erg); // WM_ENDSESSION

                }

                catch { }

            }

        }



        /// <summary>
        /// PostMessage queues WM_CLOSE and returns without waiting, so the window may still exist
        /// right after this call.
        /// </summary>
        internal static void Schliessen(IntPtr h) { try { PostMessage(h, 0x10, IntPtr.Zero, IntPtr.Zero); } catch { } } // WM_CLOSE



        /// <summary>

        /// Erlaubt dem Prozess, sein Fenster in den Vordergrund zu setzen.

        /// </summary>

        internal static void Erlauben(int pid) { try { AllowSetForegroundWindow(pid); } catch { } }



        internal static void Holen(IntPtr h, bool eigenes)

        {

            try

            {

                // A minimized window is shown again through ShowWindow before it is raised.
                if (IsIconic(h)) ShowWindow(h, 9);

                uint vordergrund = GetWindowThreadProcessId(GetForegroundWindow(), out _);

                uint mein = GetCurrentThreadId();

                // Attaches this thread's input to the thread that owns the current foreground
                // window, so the foreground change comes from a thread sharing its input state.
                // The attach is skipped when there is no foreground thread or when it is this
                // thread.
                bool verbunden = vordergrund != 0 && vordergrund != mein && AttachThreadInput(mein, vordergrund, true);

                try

                {

                    const uint NOSIZE = 0x0001, NOMOVE = 0x0002, SHOWWINDOW = 0x0040;

                    // kurz obenauf, dann wieder normal -- davor, aber nicht dauerhaft "immer im Vordergrund".

                    SetWindowPos(h, new IntPtr(-1) /*HWND_TOPMOST*/, 0, 0, 0, 0, NOMOVE | NOSIZE | SHOWWINDOW);

                    SetWindowPos(h, new IntPtr(-2) /*HWND_NOTOPMOST*/, 0, 0, 0, 0, NOMOVE | NOSIZE | SHOWWINDOW);

                    BringWindowToTop(h);

                    SetForegroundWindow(h);

                }

                finally

                {

                    // Detaching in finally undoes the attach even when one of the calls above
                    // throws.
                    if (verbunden) AttachThreadInput(mein, vordergrund, false);

                }

                // Program.MarkeSofort is called only when eigenes is true, and only after the
                // window calls have run.
                if (eigenes) Program.MarkeSofort("nachVorne");

            }

            catch { }

        }



        internal static void Blinken(IntPtr h)

        {

            try

            {

                // uCount 0 combined with the timer-until-foreground flag keeps the window flashing
                // until it comes to the foreground. cbSize must hold the struct's native size
                // before FlashWindowEx reads it.
                var info = new FLASHWINFO { hwnd = h, dwFlags = 0x000F /*FLASHW_ALL | TIMERNOFG*/, uCount = 0, dwTimeout = 0 };

                info.cbSize = (uint)Marshal.SizeOf(info);

                FlashWindowEx(ref info);

            }

            catch { }

        }



        /// <summary>
        /// Sequential layout keeps the fields in declared order, matching the native FLASHWINFO
        /// that FlashWindowEx reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]

        private struct FLASHWINFO

        {

            public uint cbSize;

            public IntPtr hwnd;

            public uint dwFlags;

            public uint uCount;

            public uint dwTimeout;

        }

    }

}
