/*
 * Event data carrying the Evictor that describes which cached data changed.
 */
using System;

namespace WelreLio.Core
{
    public class DataChangedEventArgs : EventArgs
    {
        public Evictor Evictor { get; }

        public DataChangedEventArgs(Evictor evictor)
        {
            Evictor = evictor;
        }
    }
}
