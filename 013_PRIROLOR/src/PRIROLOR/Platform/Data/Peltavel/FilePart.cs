using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PRIROLOR.Platform.Data.Peltavel
{
  /// <summary>
  /// This class represents a part of an existing stream.
  /// </summary>
  /// <remarks>
  /// To keep the FilePart class versatile, the length of the file part is not specified in the constructor.
  /// Because there can be more then one file part in a single stream, the length of the last file part of
  /// such stream must be set too. Because after the last file part, there may be more file parts.
  /// </remarks>
  public class FilePart
  {
    /// <summary>
    /// The lock table is static and keyed by stream instance, so every part on the same stream
    /// shares one lock object. The dictionary itself is not synchronized.
    /// </summary>
    private static Dictionary<Stream, object> m_locks = new Dictionary<Stream, object>();

    /// <summary>Header size of the file part including header, excluding data.</summary>
    private int m_headerSize;
    private long m_dataSize;
    private long m_position;
    
    /// <summary>
    /// Start position of FilePart in the stream.
    /// </summary>
    public long StartPosition { get; } = 0;

    /// <summary>
    /// Limits the size of a file part.
    /// </summary>
    public long Capacity { get; set; } = long.MaxValue;

    /// <summary>
    /// Constructor for a file part.
    /// </summary>
    /// <remarks>
    /// If the size is not specified and this part is for the entire stream, the size of the part will be set to the available size in the stream
    /// if the stream is seekable.
    /// </remarks>
    /// <param name="stream">Underlying data stream.</param>
    /// <param name="startposition">The start position is the start position of this part relative to the start position of the underlying stream.</param>
    /// <param name="size">The size is the size of this part including possibly the size of the header. If the size is set to 0, and the size 
    /// of the filepart will also include the full unallocated space from StartPosition to the end of the stream.</param>
    /// <param name="capacity">The capacity is the maximum allocated size for the file part. The default value is an unlimited capacity.</param>
    public FilePart(Stream stream, long startposition = 0, long size = 0, long capacity = Int64.MaxValue)
    {
      Stream = stream;
      StartPosition = startposition;
      Capacity = capacity;
      // Position starts at 0 before DataSize is assigned, because the DataSize setter clamps
      // Position against the new size.
      m_position = 0;
      DataSize = size;
      if(stream != null)
      {
        // The first part created on a stream registers its lock, and later parts reuse that same
        // lock.
        if(!m_locks.ContainsKey(stream))
          m_locks[stream] = new object();
      }
      // A size of 0 on a seekable stream means the part spans from startposition to the end of the
      // stream. On a non-seekable stream it stays 0.
      if(size == 0 && stream != null)
      {
        if(stream.CanSeek)
        {
          DataSize = stream.Length - startposition;
          Position = 0;
        }
      }
      // Capacity wins over the measured stream length. The DataSize setter applies the same clamp.
      if(DataSize > Capacity)
        DataSize = Capacity;
    }

    /// <summary>
    /// Actively used data in this FilePart.
    /// </summary>
    /// <remarks>
    /// This describes the used size inside this FilePart. DataSize can not exceed Capacity. Is automatically
    /// extended when inserting into beyond this range. Automatically limited to positions beyond Capacity.
    /// A part can never have a negative size.
    /// </remarks>
    public long DataSize
    {
      get
      {
        return m_dataSize;
      }
      set
      {
        // Negative values are clamped to 0 and values above Capacity to Capacity, so the setter
        // never throws.
        if(value < 0)
          value = 0;
        if(value > Capacity)
          value = Capacity;
        m_dataSize = value;
        // Shrinking the data pulls Position back to the new end.
        if(Position > m_dataSize)
          Position = m_dataSize;
      }
    }

    /// <summary>
    /// Header size of the file part, besides the data.
    /// </summary>
    /// <remarks>
    /// This property automatically corrects the DataSize, because the total length of the
    /// file part can only be limited by capacity as set on construction of this part.
    /// When setting the HeaderSize lower that it is currently, the Datasize will be adapted
    /// so the entire FilePart remains equal in size.
    /// When setting the headersize higher, the DataSize will decrease, but only if it can 
    /// exceed at least 0.
    /// </remarks>
    public int HeaderSize
    {
      get
      {
        return m_headerSize;
      }
      set
      {
        // The header grows into the data area. For example, with DataSize 100, raising HeaderSize
        // from 0 to 16 gives DataSize 84, so Size stays 100. The adjustment is skipped when
        // DataSize is less than the new header.
        int differ = value - m_headerSize;      
        m_headerSize = value;
        if(DataSize >= value)
          DataSize -= differ;
      }
    }

    /// <summary>
    /// Total size of this FilePart.
    /// </summary>
    public long Size
    {
      get
      {
        return HeaderSize + DataSize;
      }
    }

    /// <summary>
    /// This readonly property contains access to the underlying stream. It can be more than one filepart inside a single stream.
    /// </summary>
    public Stream Stream { get; }
    
    /// <summary>
    /// This is the position in the datapart, independend of the possible header.
    /// </summary>
    public long Position
    {
      get
      {
        return m_position;
      }
      set
      {
        if(value < 0)
          value = 0;
        // Position plus header may not go past Capacity. Moving past the current end extends
        // DataSize.
        if(value + HeaderSize > Capacity)
          value = Capacity - HeaderSize;
        if(value > DataSize)
          DataSize = value;
        m_position = value;
      }
    }

    /// <summary>
    /// Maintains a synchronization lock per underlying stream, so that all FileParts of that stream are synchronized.
    /// </summary>
    protected object Lock
    {
      get { return m_locks[Stream]; }
    }

    private void SetStreamPosition(long position)
    {
      // Position is clamped first, and the stream is then placed after the part start and its
      // header.
      Position = position; //set this object's own position object with bound checks.
      if(Stream != null)
        if(Stream.Position != Position + StartPosition + HeaderSize) //to improve performance
          Stream.Position = Position + StartPosition + HeaderSize;
    }

    /// <summary>
    /// Read a buffer from a position within this part.
    /// </summary>
    /// <param name="buffer">The buffer where the data needs to be stored.</param>
    /// <param name="offset">The start position in the buffer where data is stored.</param>
    /// <param name="count">The number of bytes to read starting from the position at <paramref name="position"/>.</param>
    /// <param name="position">The position in the filepart to read buffer from.</param>
    /// <returns>The actual number of bytes read.</returns>
    public virtual int Read(byte[] buffer, int offset, int count, long position)
    {
      if(Stream == null)
        return 0;
      else 
      {
        // Reading at or past the end returns 0, and a read is shortened so it never goes beyond
        // DataSize.
        if(position >= DataSize) //the position can never be smaller than 0 so no check required there.
          return 0;
        if(position + count > DataSize) //don't try to read more than there is available.
          count = (int)(DataSize - position);
        SetStreamPosition(position);
        int bytesRead = Stream.Read(buffer, offset, count);
        // Position advances only by the bytes the stream actually returned, which may be fewer
        // than requested.
        m_position += bytesRead;
        return bytesRead;
      }
    }

    /// <summary>
    /// Write data to file.
    /// </summary>
    /// <param name="buffer">Data to be written.</param>
    /// <param name="offset">Offset in data to buffer.</param>
    /// <param name="count">Amount of data to write.</param>
    /// <param name="position">The position in the Filepart where data needs to be written.</param>
    /// <returns>Return value indicates if writing was successful. If no destination stream is specified, this variable returns always false</returns>
    public virtual bool Write(byte[] buffer, int offset, int count, long position)
    {
      // A write is refused as a whole if it would pass Capacity. Nothing is partly written.
      if(Stream == null || position + count + HeaderSize > this.Capacity)
        return false;
      else
      {
        SetStreamPosition(position);
        Stream.Write(buffer, offset, count);
        m_position += count;
        // A write past the end grows DataSize, and a write inside the data keeps it unchanged.
        DataSize = Math.Max(DataSize, position + count);
        return true;
      }
    }

    /// <summary>
    /// This function write a buffer inside a FilePart at a certain position, moving everything behind that position (if any) to the right.
    /// </summary>
    /// <param name="buffer">Buffer containing data to be written in to the file part.</param>
    /// <param name="offset">The offset in the buffer at which the data to write starts.</param>
    /// <param name="count">The total number of bytes to write starting parting from offset.</param>
    /// <param name="position">The position in the file part where the data needs to be inserted.</param>
    /// <returns>Return value indicates if writing was successful, returns false when the buffer is to small to accomodate the size.</returns>
    /// <remarks>If you like to append data use the normal Write() function. The automatically adds data at the end. When not at the end use this
    /// function regardless.</remarks>
    public virtual bool Insert(byte[] buffer, int offset, int count, long position)
    {
      // The room check is made before anything moves, so a refused insert leaves the data
      // untouched.
      if(Size + count > this.Capacity)
        return false;

      if(position >= DataSize)
        return Write(buffer, offset, count, position);
      else
      {
        // Determine how much to shift to make room for inserted data.
        long remainder = DataSize - position;
        // The tail is moved in chunks of at most 64 KiB, starting from the end, so that each chunk
        // lands beyond data that has not been read yet.
        int bufferSize = (remainder > 65536) ? 65536 : (int)remainder; 
        byte[] moveBuffer = new byte[bufferSize];
        // For example, with DataSize 100, count 10 and position 40, the 60-byte tail is read from
        // 40 and written to 50 in one chunk.
        long writetoPos = DataSize + count - bufferSize;
        long readFromPos = DataSize - bufferSize;
        while(bufferSize > 0)
        {
          Read(moveBuffer, 0, bufferSize, readFromPos);
          if(!Write(moveBuffer, 0, bufferSize, writetoPos))
            return false;
          // The last chunk shrinks to whatever lies between position and the current read point,
          // and the loop ends when that is 0.
          if(readFromPos - position < 65536)
            bufferSize = (int)(readFromPos - position);
          writetoPos -= bufferSize;
          readFromPos -= bufferSize;
        }
        return Write(buffer, offset, count, position);
      }
    }

    /// <summary>
    /// This function removes data inside the part and moving other data (if any) to the left, filling the gap.
    /// </summary>
    /// <param name="count">The number of bytes to remove.</param>
    /// <param name="position">The first position where to remove the data.</param>
    /// <returns>Returns false when removing the specified number of bytes at the specified position is inconsequent with the datapart global boundaries. True otherwise.</returns>
    public virtual bool Remove(int count, long position)
    {
      // The removed range must lie wholly inside the data, or nothing is changed.
      if(position + count > DataSize)
        return false;
      long remainder = DataSize - position - count;
      // The data after the gap is moved toward the front in chunks of at most 64 KiB, from low
      // positions to high, so no unread bytes are overwritten.
      int bufferSize = (remainder > 65536) ? 65536 : (int)remainder;
      byte[] moveBuffer = new byte[bufferSize];
      long writePos = position;
      long readPos = position + count;

      while(bufferSize > 0)
      {
        Read(moveBuffer, 0, bufferSize, readPos);
        if(!Write(moveBuffer, 0, bufferSize, writePos))
          return false;
        writePos += bufferSize;
        readPos += bufferSize;
        // The chunk shrinks to the bytes left, and the loop ends at the end of the data.
        if(DataSize - readPos < bufferSize)
          bufferSize = (int)(DataSize - readPos);
      }
      // Reposition the end of the part and return true
      DataSize -= count;
      return true;
    }

    /// <summary>
    /// Copy datablock to new location in part.
    /// </summary>
    /// <param name="fromPosition">The position in the part to copy the data from.</param>
    /// <param name="toPosition">The position in the part to copy the data to.</param>
    /// <param name="count">The number of bytes to copy.</param>
    /// <returns>True if the data was copied, false when the block does not fit within the part.</returns>
    /// <remarks>When copying data inside the same file upward, begin with copying the last part, otherwise the data block will be overwriting itself.</remarks>
    public virtual bool Copy(long fromPosition, long toPosition, long count)
    {
      if(fromPosition + count > DataSize || toPosition + count + HeaderSize > this.Capacity)
        return false;
      
      // Chunks are at most 64 KiB. An overlapping upward copy runs from the end of the block
      // backward so that the source is read before it is overwritten.
      int bufferSize = (count > 65536) ? 65536 : (int)count;
      byte[] moveBuffer = new byte[bufferSize];

      // When copying data inside the same file upward, begin with copying the last part, otherwise the data block will be overwriting itself.
      if(toPosition >= fromPosition)
      {
        toPosition += count - bufferSize;
        fromPosition += count - bufferSize;
      }

      while(count > 0)
      {
        Read(moveBuffer, 0, bufferSize, fromPosition);
        if(!Write(moveBuffer, 0, bufferSize, toPosition))
          return false;
        count -= bufferSize;
        // After each chunk, the next chunk is the smaller of 64 KiB and the bytes left.
        if(count < 65536) bufferSize = (int)count;
        if(toPosition < fromPosition)
        {
          fromPosition += moveBuffer.Length;
          toPosition += moveBuffer.Length;
        }
        else
        {
          fromPosition -= bufferSize;
          toPosition -= bufferSize;
        }
      }

      return true;
    }

    /// <summary>
    /// This function will flush to disk if there is a stream to write to, otherwise does nothing.
    /// </summary>
    public virtual void Flush()
    {
      if(Stream == null) return;
      Stream.Flush();
    }

    /// <summary>
    /// Closes the underlying stream if this FilePart starts at the beginning of it.
    /// </summary>
    public virtual void Close()
    {
      if(Stream != null)
      {
        // Only the part at offset 0 owns the stream. Closing any other part leaves the stream and
        // its shared lock in place.
        if(StartPosition == 0) //only close the stream if this FilePart is the only one in it. The one with position != 0 is not the last one
        {
          RemoveLock();
          Stream.Dispose();
        }
      }
    }

    /// <summary>
    /// Once close, the length of the underlying FileStream gets in sync with the actual, allocated size.
    /// </summary>
    public void SetSizeAndClose()
    {
      if(Stream != null)
      {
        // The stream is trimmed or extended to header plus data, and only when the stream can both
        // write and seek.
        if(StartPosition == 0) //only resize the size if this part is the whole stream and it is seekable.
          if(Stream.CanWrite && Stream.CanSeek)
            if(Stream.Length != Size)
              Stream.SetLength(Size);
      }
      if(Stream != null)
      {
        if(StartPosition == 0)
        {
          RemoveLock();
          Stream.Dispose();
        }
      }
    }

    /// <summary>
    /// Destroys the lock for this FileStream if it's the last filepart
    /// </summary>
    protected void RemoveLock()
    {
      // Removing the lock affects every other part still open on the same stream.
      if(Stream != null)
        if(m_locks.ContainsKey(Stream))
          m_locks.Remove(Stream);
    }
  }
}
