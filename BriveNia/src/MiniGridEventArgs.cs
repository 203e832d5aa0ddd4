/*
 * An EventArgs subclass holding a direction, two integer offsets and two integer arrays as public
 * fields.
 */
using System;
using Misc;
using NLog; 

namespace BriveNia
{
    public class MiniGridEventArgs : EventArgs
    {
        public DIRECTION direction;
        public int posOfGrid;
        public int grid_start;
        public int[] buf;
        public int[] buf2;
    }
}
