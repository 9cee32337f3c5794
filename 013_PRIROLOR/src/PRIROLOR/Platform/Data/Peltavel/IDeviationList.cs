using System.Collections.Generic;

namespace PRIROLOR.Platform.Data.Peltavel
{
  /// <summary>
  /// Collection of Deviation
  /// </summary>
  public interface IDeviationList : IList<Deviation>
  {
    /// <summary>
    /// Create a Deviation object with the start state of the deviations in this list
    /// </summary>
    Deviation StartValue { get; set; }

    /// <summary>
    /// Insert a range in the deviation list. Ranges of deviations in the list may be replaced if overlapping
    /// </summary>
    /// <param name="list"></param>
    void AddRange(IEnumerable<Deviation> list);

    /// <summary>
    /// Binary search for a specific deviation
    /// </summary>
    /// <param name="deviation">Deviation to search for</param>
    /// <returns>The index of the item found or ~index found it would should of had been inserted</returns>
    int BinarySearch(Deviation deviation);

    /// <summary>
    /// Find deviation at or before a certain index
    /// </summary>
    /// <param name="index">Index to search for</param>
    /// <param name="startAt">Item number to start a search at, using this will optimize repeated searches</param>
    /// <returns>the position in the list</returns>
    int FindItemAtOrBefore(long index, int startAt = 0);

    /// <summary>
    /// Find deviation at or after a certain index
    /// </summary>
    /// <param name="index">Index to search for</param>
    /// <param name="startAt">Item number to start a search at, using this will optimize repeated searches</param>
    /// <returns>the position in the list</returns>
    int FindItemAtOrAfter(long index, int startAt = 0);

    /// <summary>
    /// Insert a range in the deviation list
    /// </summary>
    void InsertRange(IEnumerable<Deviation> list);

    /// <summary>
    /// Remove a range in the deviation list
    /// </summary>
    /// <param name="firstItemNumber">The first item to remove</param>
    /// <param name="count">The number of items to remove</param>
    void RemoveRange(int firstItemNumber, int count);
  }
}
