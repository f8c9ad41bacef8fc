/*
 * Groups configuration rows under one output device together with its ushort ID code and station
 * name.
 */
using MisoLargeLoadStream.Model;
using System.Collections.Generic;

namespace MisoLargeLoadStream
{
    public sealed class MisoOutputDevice
    {
        public Device Device { get; set; }
        public ushort IDCode { get; set; }
        public string StationName { get; set; }
        public List<MisoConfigRow> Phasors { get; set; }
    }
}
