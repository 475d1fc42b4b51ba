/*
 * A plain record of one received trap, with all fields kept as strings.
 */
using System;

namespace RenneVex
{
    public class TrapMsg
    {
        public String Cnt { get; set; }
        public String Time { get; set; }
        public String IP { get; set; }
        public String Message { get; set; }
    }
}
