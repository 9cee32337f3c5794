using System;
using System.Linq;
using System.Collections.Generic;

namespace PRIROLOR.Platform.Data.Peltavel
{
  /// <summary>
  /// This class represents a list of deviations in an implicit sequence.
  /// </summary>    
  public class DeviationList : IDeviationList, IList<Deviation>
  {
    protected List<Deviation> m_list = new List<Deviation>();
    /// <summary>
    /// The comparer is shared by every list and holds no state.
    /// </summary>
    protected static  DeviationComparer m_comparer = new DeviationComparer();

    /// <summary>
    /// Indexer accessor in deviation list.
    /// </summary>
    /// <param name="itemNumber">The item number to address.</param>
    /// <returns>A Deviation in list.</returns>
    public Deviation this[int itemNumber]
    {
      get
      {
        return m_list[itemNumber];
      }
      set
      {
        m_list[itemNumber] = value;
      }
    }

    /// <summary>
    /// First value in the deviation list that gets applied first from index 0, to the first deviation.
    /// </summary>
    public Deviation StartValue { get; set; }

    /// <summary>
    /// Uses a binary search to find the item.
    /// </summary>
    /// <param name="deviation">The deviation containing the Index to search for.</param>
    /// <returns>The item number.</returns>
    public int BinarySearch(Deviation deviation)
    {
      // Binary search assumes m_list stays sorted by the comparer. Add and AddRange do not keep it
      // sorted, so a caller who uses them out of order must call Sort first.
      return m_list.BinarySearch(deviation, m_comparer);
    }

    /// <summary>
    /// Returns the number of items in the deviation list (excluding the StartValue).
    /// </summary>
    public int Count
    {
      get
      {
        return m_list.Count();
      }
    }

    /// <summary>
    /// Returns false, the deviation list can be modified.
    /// </summary>
    public bool IsReadOnly => false;

    /// <summary>
    /// Add a deviation to the deviation list. It will become the last item in the list.
    /// Checks if the deviation is not null, an ArgumentNullException is thrown if it is.
    /// </summary>
    /// <param name="deviation">The Deviation to add.</param>
    /// <exception cref="System.ArgumentNullException">If the deviation parameter is null.</exception>
    public void Add(Deviation deviation)
    {
      // Add does not check order. It appends even when the Index is lower than the last item's.
      if(deviation == null)
        throw new ArgumentNullException("deviation");
      m_list.Add(deviation);
    }

    /// <summary>
    /// Add a range of deviations at the end of the deviation list.
    /// Checks if the list is not null or empty, no deviations will be inserted if it is and the function just returns.
    /// </summary>
    /// <param name="list">The list of Deviations to add.</param>
    public void AddRange(IEnumerable<Deviation> list)
    {
      // An empty input returns early. Note that Count() enumerates the sequence once more before
      // AddRange enumerates it again.
      if(list == null || list.Count() == 0)
        return;
      m_list.AddRange(list);
    }

    /// <summary>
    /// Removes all deviations from deviation list.
    /// </summary>
    public void Clear()
    {
      m_list.Clear();
    }

    /// <summary>
    /// Check if an item is present in demand.
    /// </summary>
    /// <param name="deviation">The deviation to verify in the list.</param>
    /// <returns>True if the deviation is contained in the deviation list.</returns>
    public bool Contains(Deviation deviation)
    {
      return m_list.BinarySearch(deviation, m_comparer) >= 0;
    }

    /// <summary>
    /// Copies the list in to the array.
    /// </summary>
    /// <param name="array">The target array.</param>
    /// <param name="arrayIndex">The first index in the target array to start copying to.</param>
    public void CopyTo(Deviation[] array, int arrayIndex)
    {
      m_list.CopyTo(array, arrayIndex);
    }

    /// <summary>
    /// This method will find the first deviation at or before the given index. If the given index has a Deviation, it will return
    /// that Deviation index. Otherwise it will find it in the internal list and return with the index of that Deviation.
    /// If the index given is lower than the first deviation, or if the list is empty, the method will return -1, to indicate
    /// that no corresponding Deviation can be found. To start the search at some start point further in the list,
    /// provide a non-zero value for the StartAt parameter.
    /// This function uses a binary search.
    /// </summary>
    /// <param name="index">The index to search for.</param>
    /// <param name="startAt">The first item number to search from.</param>
    /// <returns>The internal index of the deviation with the closest match to the input index.</returns>
    public int FindItemAtOrBefore(long index, int startAt = 0)
    {
      int res;
      // The probe has SequenceId -1, so it matches any stored deviation at that exact Index. When
      // nothing matches, ~res is the insertion point and ~res - 1 is the item before it. For
      // example, with indices 0, 10 and 20, searching 15 gives item 1, and searching -5 gives -1.
      res = m_list.BinarySearch(startAt, Count - startAt, new Deviation(index), m_comparer);
      if(res < 0)
        res = ~res - 1;
      return res;
    }

    /// <summary>
    /// Finds first index at or after index.
    /// </summary>
    /// <param name="index">The index to search for.</param>
    /// <param name="startAt">The first item number to search from.</param>
    /// <returns>The internal index of the deviation with the closest match to the input index.</returns>
    public int FindItemAtOrAfter(long index, int startAt = 0)
    {
      int res;
      // When there is no exact match, the insertion point is returned. This can equal Count, which
      // means no item lies at or after the index.
      res = m_list.BinarySearch(startAt, Count - startAt, new Deviation(index), m_comparer);
      if(res < 0)
        res = ~res;
      return res;
    }

    /// <summary>
    /// Method to return an enumerator of the deviation list.
    /// </summary>
    /// <returns>The enumerator.</returns>
    public IEnumerator<Deviation> GetEnumerator()
    {
      return m_list.GetEnumerator();
    }

    /// <summary>
    /// Returns the index of the specified Deviation.
    /// </summary>
    /// <param name="deviation">The deviation to find in the list (searching based on the "Index" property only, which has to be unique for all deviations).</param>
    /// <returns>local index of <paramref name="deviation"/> in the list, -1 if is not present.</returns>
    public int IndexOf(Deviation deviation)
    {
      int idx;
      // A negative binary-search complement is mapped to -1, as the IList contract requires.
      idx = m_list.BinarySearch(deviation, m_comparer);
      return idx >= 0 ? idx : -1;
    }

    /// <summary>
    /// Inserts an item into the deviation list. The Deviation will be inserted so that the list of deviations
    /// remains in orer. If the Deviation index does not fit between its neighbours, an ArgumentException
    /// will be thrown.
    /// </summary>
    /// <param name="itemNumber">The local index at which to insert <paramref name="deviation"/>.</param>
    /// <param name="deviation">The Deviation to insert into the list.</param>
    /// <exception cref="System.ArgumentOutOfRangeException">itemNumber is not a valid index in the current Deviation list.</exception>
    /// <exception cref="System.ArgumentNullException">deviation is null.</exception>
    /// <exception cref="System.ArgumentException">If the deviation Index does not make sense with the item number given or with
    /// the previous and/or next deviation already present in the list.</exception>
    public void Insert(int itemNumber, Deviation deviation)
    {
      // itemNumber may equal Count, and that case appends.
      if(itemNumber < 0 || itemNumber > m_list.Count)
        throw new ArgumentOutOfRangeException("index");
      if(deviation == null)
        throw new ArgumentNullException("deviation");
      // Appending at the end checks only the previous item, so a deviation added there may not
      // have a lower Index than the last item.
      if(itemNumber == Count)
      {
        if(itemNumber > 0 && deviation.Index < m_list[itemNumber - 1].Index)
          throw new ArgumentException("Index of deviation does not match neighbour deviations", "item");
        Add(deviation);
      }
      else
      {
        // The new Index must lie between the previous and the current item, with equality allowed
        // on both sides. An equal Index can therefore create a duplicate.
        if(deviation.Index > m_list[itemNumber].Index || (itemNumber > 0 && deviation.Index < m_list[itemNumber - 1].Index))
          throw new ArgumentException("Index of deviation does not match neighbour deviations", "item");
        m_list.Insert(itemNumber, deviation);
      }
    }

    /// <summary>
    /// Inserts a range of item into the deviation list. The Deviations will be inserted so that the list of deviations
    /// remains in orer. If the first Deviation already exists in the list, or the range overlaps existing deviations,
    /// a PeltavelStructureException will be thrown.
    /// </summary>
    /// <param name="list">The list of Deviations to insert into the list.</param>
    /// <exception cref="PeltavelStructureException">If the first deviation already exists in the list or if
    /// the range overlaps the deviations already present in the list.</exception>
    public void InsertRange(IEnumerable<Deviation> list)
    {
      if(list == null || list.Count() == 0)
        return;
      // The input is assumed to be sorted already; only its first and last items are checked
      // against the existing list.
      Deviation first = list.First();
      Deviation last = list.Last();
      // Try find the first deviation
      int itemNr = m_list.BinarySearch(first, m_comparer);
      
      // Position to insert
      if(itemNr >= 0)
        throw new PeltavelStructureException($"Deviation with index {first.Index} already exists in deviation list");
      // ~itemNr is the slot where the range goes. The next existing item must have an Index above
      // the range's last Index, or the list would lose its order.
      itemNr = ~itemNr;
      // Only the item after the slot is checked; the item before it is covered by the failed
      // search for the first deviation.
      if(itemNr < m_list.Count && (this[itemNr].Index <= last.Index))
        throw new PeltavelStructureException("There is an overlap between existing deviations in list and new deviations to be inserted");
      m_list.InsertRange(itemNr, list);      
    }

    /// <summary>
    /// Removes a deviation from the list and returns if the deviation was removed. The Deviation to remove can be
    /// a copy of the Deviation that has to be removed (based on it's Index property).
    /// </summary>
    /// <param name="deviation">The deviation to be removed, use the Index property to identify the Deviation to remove.</param>    
    /// <returns>true if item was successfully removed from the deviation list, otherwise false.</returns>
    public bool Remove(Deviation deviation)
    {
      int itemNr;
      // The deviation is matched by Index, and also by SequenceId when both are set, so a copy is
      // enough to find the stored item.
      itemNr = m_list.BinarySearch(deviation, m_comparer);
      if(itemNr >= 0)
        RemoveAt(itemNr);
      return itemNr >= 0;      
    }

    /// <summary>
    /// A part of the list of deviations can be removed at once using this function.
    /// </summary>
    /// <param name="itemNumber">item number of first deviation in the list.</param>
    /// <param name="count">number of deviations to remove.</param>      
    public void RemoveRange(int itemNumber, int count)
    {
      m_list.RemoveRange(itemNumber, count);
    }

    /// <summary>
    /// Remove a deviation at a certain itemnumber from the deviation list.
    /// </summary>
    /// <param name="itemNumber">Item number of the deviation to remove.</param>
    public void RemoveAt(int itemNumber)
    {
      m_list.RemoveAt(itemNumber);
    }

    /// <summary>
    /// Sorts the deviation list so that all deviations are in linear increasing index order.
    /// </summary>
    public void Sort()
    { // Note: this function is not thread safe, should not be called in multiple threads.
      // Sort is List.Sort, which is not stable, so items that compare equal can change order.
      m_list.Sort(m_comparer);
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
        return ((System.Collections.IEnumerable)m_list).GetEnumerator();
    }
  }

  /// <summary>
  /// Provides a list of typed Deviation objects
  /// </summary>
  public class DeviationList<T> : DeviationList, IList<Deviation<T>>, IDeviationList, IList<Deviation> where T : struct
  {
   /// <summary>
    /// First value in the deviation list that gets applied first from index 0, to the first deviation.
    /// </summary>
    public new Deviation<T> StartValue
    {
      get
      {
        // This returns null when the stored start value is not a Deviation<T>, instead of
        // throwing.
        return base.StartValue as Deviation<T>;
      }
      set
      {
        base.StartValue = value;
      }
    }

    /// <summary>
    /// Handles access to the deviation list.
    /// </summary>
    /// <param name="deviation">The deviation to add.</param>
    public void Add(Deviation<T> deviation)
    {
      base.Add(deviation);
    }

    /// <summary>
    /// Indexer accessor to  the deviation list.
    /// </summary>
    /// <param name="itemNumber">The item number to access.</param>
    /// <returns>A deviation on the item number.</returns>
    public new Deviation<T> this[int itemNumber]
    {
      get
      {
        // An item of another type reads as null rather than causing a cast failure.
        return m_list[itemNumber] as Deviation<T>;
      }
      set
      {
        m_list[itemNumber] = value;
      }
    }

    /// <summary>
    /// Determines the index of the deviation.
    /// </summary>
    /// <param name="item">The deviation to get the index from.</param>
    /// <returns>The index of the deviation.</returns>
    public int IndexOf(Deviation<T> item)
    {
      return base.IndexOf(item);
    }

    /// <summary>
    /// Insert a deviation in to the deviation list on item number. Reatained deviations, with or after the item number will be adepted
    /// to the new item number
    /// </summary>
    /// <param name="itemNumber">The item number at which to insert the deviation.</param>
    /// <param name="item">The Deviation to insert.</param>
    public void Insert(int itemNumber, Deviation<T> item)
    {
      base.Insert(itemNumber, item);
    }

    /// <summary>
    /// Method to check if the list contains a specific deviation.
    /// </summary>
    /// <param name="item">The deviation to search for.</param>
    /// <returns>true when the deviation was found in the list.</returns>
    public bool Contains(Deviation<T> item)
    {
      return base.Contains(item);
    }


    /// <summary>
    /// Copies the internal m_list to the array.
    /// </summary>
    /// <param name="array">The target array.</param>
    /// <param name="arrayIndex">The first index in the target array to start copying the list to.</param>
    public void CopyTo(Deviation<T>[] array, int arrayIndex)
    {
      m_list.CopyTo(array, arrayIndex);
    }

    /// <summary>
    /// Removes a deviation from the list.
    /// </summary>
    /// <param name="item">The deviation to remove.</param>
    /// <returns>true when the deviation was indeed removed, false when the item was not in the deviation list.</returns>
    public bool Remove(Deviation<T> item)
    {
      return base.Remove(item);
    }

    /// <summary>
    /// Iterate over the complete deviation list.
    /// </summary>
    /// <returns>a enumerator that yields deviations.</returns>
    public new IEnumerator<Deviation<T>> GetEnumerator()
    {
      // Each item goes through the typed indexer, so an untyped item placed through the base API
      // yields null.
      for(int i = 0; i < Count; i++)
        yield return this[i];
    }

    /// <summary>
    /// Makes a general implementation of the enumerator.
    /// </summary>
    /// <returns>a enumerator.</returns>
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
      return ((System.Collections.IEnumerable)m_list).GetEnumerator();
    }
  }
}
