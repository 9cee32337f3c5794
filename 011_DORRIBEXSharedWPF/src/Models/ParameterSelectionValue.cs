using System;

namespace DORRIBEX.Shared.WPF.Models;

/// <summary>
/// Sorts by Name; when names are equal, the entry with bandwidth 3 comes first.
/// </summary>
public class ParameterSelectionValue : IComparable
{
    /// <summary>
    /// Parametername like "A", "Lbc" or FFT
    /// required in combo box
    /// </summary>
    public string Name;
    /// <summary>
    /// the bandwidth in 1/6, 1/3 = 3 or 1 oktave
    /// </summary>
    public int Bandwidth;

    public ParameterSelectionValue()
    {
        Name = "";
        // 3 is the octave setting according to the field comment, and CompareTo gives it priority.
        Bandwidth = 3;
    }

    public ParameterSelectionValue(string name, int bandwidth)
    {
        Name = name;
        Bandwidth = bandwidth;
    }

    public int CompareTo(object obj)
    {
        var result = Name.CompareTo(((ParameterSelectionValue)obj).Name);
        // A null Name throws here. Two entries that both have bandwidth 3 each claim to come
        // first, so the sort order is not consistent.
        if (result == 0)
        {
            // same name, order the oktave one first
            return Bandwidth == 3 ? -1 : + 1;
        }

        return result;
    }

    public override string ToString()
    {
        return Name;
    }
}
