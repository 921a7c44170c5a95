/*
 * Stores the window position, full-screen choice and best score as XML; LoadData returns these
 * defaults when nothing loads.
 */
using System;

namespace MegaTetris
{
    [Serializable]
    public sealed class Config
    {
        public int X { get; set; }
        public int Y { get; set; }
        public bool IsFullScreen { get; set; }
        public ulong Record { get; set; }

        public Config()
        {
            X = 50;
            Y = 50;
            IsFullScreen = false;
            Record = 0;
        }
    }
}
