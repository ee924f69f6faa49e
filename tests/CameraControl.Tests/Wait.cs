/*
 * Polling helper the tests use to wait for results that arrive on other threads.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace CameraControl.Tests
{
    internal static class Wait
    {
        /// <summary>Polls until the condition holds; false once the timeout passes.</summary>
        public static bool Until(Func<bool> condition, int timeoutMs = 5000)
        {
            var watch = Stopwatch.StartNew();
            // The condition is checked before the timeout, so a result already present returns at
            // once.
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMs)
                    return false;
                Thread.Sleep(20);
            }
            return true;
        }
    }
}
