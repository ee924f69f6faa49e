/*
 * Both methods share one lock: Melden formats a caught exception and its call site into text,
 * queues it and then logs it, while Abholen takes everything queued so far. Only the newest ten
 * texts are kept, but the count includes every report.
 */
using System;
using System.Collections.Generic;
using static NikonControl.Devices.BaseCameraDevice;

namespace CameraControl.Devices
{
    /// <summary>
    /// Sammelt Fehler, die abgefangen und sonst nur ins Log geschrieben werden.
    /// Die letzten Meldungen lassen sich einmalig abholen, der Zaehler laeuft weiter.
    /// </summary>
    public static class AbgefangeneFehler
    {
        private static readonly object Sperre = new object();
        private static readonly Queue<string> Liste = new Queue<string>();
        private const int Hoechstens = 10;
        private static int _anzahl;

        public static int Anzahl
        {
            get { lock (Sperre) return _anzahl; }
        }

        public static void Melden(string ort, Exception fehler)
        {
            string text;
            try
            {
                // If building the text throws, the entry still gets queued, holding only the
                // location.
                text = ort + ": "
                    + (fehler == null ? "?" : fehler.GetType().FullName + ": " + fehler.Message)
                    + Environment.NewLine
                    + (fehler == null ? "" : fehler.StackTrace)
                    + Environment.NewLine + "Aufgerufen von:" + Environment.NewLine
                    + Environment.StackTrace;
            }
            catch (Exception)
            {
                text = ort;
            }

            lock (Sperre)
            {
                _anzahl++;
                Liste.Enqueue(text);
                // Drops the oldest entries. For example, the 11th report evicts the first, while
                // the count reaches 11.
                while (Liste.Count > Hoechstens)
                    Liste.Dequeue();
            }

            // Logging runs outside the lock, and its exceptions are swallowed so they never leave
            // Melden.
            try { Log.Debug(ort, fehler); }
            catch (Exception) { }
        }

        public static string[] Abholen()
        {
            lock (Sperre)
            {
                // Copying and clearing under one lock means a concurrent report is neither
                // returned twice nor lost between the two steps.
                string[] ergebnis = Liste.ToArray();
                Liste.Clear();
                return ergebnis;
            }
        }
    }
}
