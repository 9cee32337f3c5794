/*
 * Pairs an integer index with a timestamp, both fixed when constructed.
 */
using System;

namespace DORRIBEX.Shared.Core.Services;

public class SampleItem
{
    public int Idx { get; private set; }
    public DateTime Time { get; private set; }
    public SampleItem(int idx, DateTime time)
    {
        Idx = idx;
        Time = time;
    }
}
