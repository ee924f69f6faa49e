using System;

namespace Helpers.Classes.Diagnostics
{
    /// <summary>
    /// Remembers when a Canon body last shut down, so what happens after can be told apart from
    /// what happened before.
    /// </summary>
    public static class CanonShutdownTracker
    {
        public static DateTime? LastShutdown { get; private set; }

        public static void StampShutdownNow()
        {
            LastShutdown = DateTime.Now;
        }
    }
}
