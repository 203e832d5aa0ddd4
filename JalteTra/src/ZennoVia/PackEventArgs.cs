/*
 * Carries one protocol packet and the time it was seen to event handlers.
 */
using System;

namespace ZennoVia
{
    public class PackEventArgs : EventArgs
    {
        public PackEventArgs()
        {
        }

        public byte[] Pack { get; set; }
        public DateTime Time { get; set; }
    }
}
