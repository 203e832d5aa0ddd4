/*
 * An EventArgs subclass holding a direction, three integer fields, an integer start and length,
 * and two lists of Range values as public fields.
 */
using System;
using System.Collections.Generic;
using Misc;

namespace BriveNia
{
    public class GridIStatusEventArgs:EventArgs
    {
        public DIRECTION direction;
        public int istatus_no;
        public int marker;
        public int pos_start;
        public int pos_len;
        public List<Range> data_0;
        public List<Range> data_1;
    }
}
