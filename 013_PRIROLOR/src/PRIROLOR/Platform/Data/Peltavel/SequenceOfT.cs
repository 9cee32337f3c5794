using System;
using System.Collections.Generic;
using System.Linq;
using PRIROLOR.Platform.Data;

namespace PRIROLOR.Platform.Data.Peltavel
{
    /// <summary>
    /// A sequence of values of type T. Explicit sequences hold one row of VectorLength values per
    /// index in their buffers; implicit sequences hold only the deviations, the indices where the
    /// value differs from the one expected from the deviation before it (the same value, or for a
    /// linear time mapping that value plus LinearDelta per index step).
    /// </summary>
    public class Sequence<T> : Sequence where T : struct
    {
        /// <summary>A T that converts itself to and from bytes, like Deviation&lt;T&gt; uses.</summary>
        private static readonly IByteConverter<T> s_converter = new T() as IByteConverter<T>;

        internal Sequence(Table table, FunctionType functionType, string name, int id = -1)
            : base(table, functionType, name, typeof(T), id) { }

        public new IndexMappingDescriptorGroup<T> IndexMapping => base.IndexMapping as IndexMappingDescriptorGroup<T>;

        public new IMatrix<T> Data => base.Data as IMatrix<T>;

        public new DeviationList<T> Deviations => base.Deviations as DeviationList<T>;

        /// <summary>Writes one entry (one row of VectorLength values) at Index.</summary>
        public void WriteValue(T value) => WriteDirect(new[] { value }, 0, 1);

        /// <summary>Writes count entries of values, VectorLength values each, from entry offset.</summary>
        public void WriteDirect(T[] values, int offset, int count, long index = -1) =>
            WriteDirect(new Matrix<T>(values, values.Length / VectorLength, VectorLength), offset, count, index);

        /// <summary>
        /// Returns the next deviation at or after index (-1: the current Index) and moves Index past it,
        /// or null when there is none up to the end of the table.
        /// </summary>
        public Deviation<T> ReadDeviation(long index = -1)
        {
            long start = index < 0 ? Index : index;
            if (Table.Length <= start) return null;
            var deviations = new DeviationList<T>();
            ReadDirect(deviations, (int)Math.Min(Table.Length - start, int.MaxValue), start);
            var next = ((IEnumerable<Deviation<T>>)deviations).FirstOrDefault(d => d.Index >= start);
            Index = next == null ? Table.Length : next.Index + 1;
            return next;
        }

        private IByteConverter<T> Converter =>
            s_converter ?? (typeof(T) == typeof(BKTimeSpan) ? Table?.ClockSource?.TimeFamily as IByteConverter<T> : null);

        internal override void CopyToByteBuffer(DataBufferSet data, int offset, int count, byte[] byteBuffer, int byteOffset)
        {
            var values = (T[])CopyToArray(data.Buffers[this], offset, count);
            if (Converter != null)
                Converter.ConvertToByteArray(DataSize, values, 0, values.Length, byteBuffer, byteOffset);
            else
                values.ToByteArray(0, values.Length, byteBuffer, byteOffset);
        }

        internal override void CopyFromByteBuffer(DataBufferSet data, int offset, int count, byte[] byteBuffer, int byteOffset)
        {
            var values = new T[count * VectorLength];
            if (Converter != null)
                Converter.ConvertToStructArray(DataSize, byteBuffer, byteOffset, values.Length * DataSize, values);
            else
                byteBuffer.ToStructArray(byteOffset, values.Length * DataSize, values);
            CopyFromArray(data.Buffers[this], values, offset, count);
        }

        protected override Array CopyToArray(IMatrix data) => CopyToArray(data, 0, data.RowCount);

        protected override void CopyFromArray(IMatrix data, Array array) => CopyFromArray(data, (T[])array, 0, array.Length / data.ColumnCount);

        private static Array CopyToArray(IMatrix data, int offset, int count)
        {
            var matrix = (IMatrix<T>)data;
            var values = new T[count * matrix.ColumnCount];
            for (int row = 0, i = 0; row < count; row++)
                for (int column = 0; column < matrix.ColumnCount; column++)
                    values[i++] = matrix[offset + row, column];
            return values;
        }

        private static void CopyFromArray(IMatrix data, T[] values, int offset, int count)
        {
            var matrix = (IMatrix<T>)data;
            for (int row = 0, i = 0; row < count; row++)
                for (int column = 0; column < matrix.ColumnCount; column++)
                    matrix[offset + row, column] = values[i++];
        }

        protected override object ReadValueInternal(long index)
        {
            if (index == -1) index = Index;
            if (IsExplicit)
            {
                var buffer = (IMatrix<T>)CreateBuffer(1);
                if (ReadDirect(buffer, 0, 1, index) < 1) return null;
                return VectorLength == 1 ? buffer[0, 0] : CopyToArray(buffer);
            }
            var deviations = (DeviationList<T>)CreateDeviationList();
            if (ReadDirect(deviations, 1, index) < 1) return null;
            return deviations.StartValue?.Value;
        }

        /// <summary>
        /// The first index from startIndex on whose value is at or above value, or -1.
        /// </summary>
        public override long GetIndex(object value, long startIndex)
        {
            var comparer = Comparer<T>.Default;
            for (long index = startIndex; index < Table.Length; index++)
            {
                var v = ReadValueInternal(index);
                if (v is T t && comparer.Compare(t, (T)value) >= 0)
                    return index;
            }
            return -1;
        }

        /// <summary>
        /// The deviation at index that follows from deviation, a deviation at or before index.
        /// </summary>
        internal override Deviation CalculateDeviationFromDeviation(Deviation deviation, long index)
        {
            T value = (T)deviation.Value;
            var mapping = IndexMapping;
            if (value is BKTimeSpan time && mapping?.Type == IndexMappingType.Linear && mapping.LinearDelta is T delta)
                value = (T)(object)new BKTimeSpan(time.Ticks + ((BKTimeSpan)(object)delta).Ticks * (index - deviation.Index));
            return new Deviation<T>(index, value, Id);
        }

        internal override Deviation CreateDeviation(byte[] buffer, int offset, int byteCount, int idSize) =>
            new Deviation<T>(this, buffer, offset, byteCount, idSize);

        internal override Deviation CreateDefaultDeviation(long index, bool missingVersion1Deviation = false) =>
            CalculateDeviationFromDeviation(new Deviation<T>(0, IndexMapping?.InitialValue ?? default(T), Id), index);

        public override IMatrix CreateBuffer(int entries) => new Matrix<T>(entries, VectorLength);

        public override IDeviationList CreateDeviationList() => new DeviationList<T>();

        protected override void DeviationsToData(IDeviationList deviations, IMatrix data, int offset, int count, long index)
        {
            var matrix = (IMatrix<T>)data;
            Deviation current = deviations.StartValue ?? CreateDefaultDeviation(index);
            int next = deviations.FindItemAtOrAfter(index);
            if (next < 0) next = ~next;
            for (int i = 0; i < count; i++)
            {
                while (next < deviations.Count && deviations[next].Index <= index + i)
                    current = deviations[next++];
                var value = (T)CalculateDeviationFromDeviation(current, index + i).Value;
                for (int column = 0; column < matrix.ColumnCount; column++)
                    matrix[offset + i, column] = value;
            }
        }

        /// <summary>
        /// The first entry always gives a deviation; each later entry gives one where it differs
        /// from the value expected from the deviation before it.
        /// </summary>
        protected override void DataToDeviations(IMatrix data, IDeviationList deviations, int offset, int count, long index)
        {
            var matrix = (IMatrix<T>)data;
            var comparer = EqualityComparer<T>.Default;
            Deviation previous = null;
            var list = new List<Deviation>();
            for (int i = 0; i < count; i++)
            {
                T value = matrix[offset + i, 0];
                if (previous != null && comparer.Equals((T)CalculateDeviationFromDeviation(previous, index + i).Value, value))
                    continue;
                previous = new Deviation<T>(index + i, value, Id);
                list.Add(previous);
            }
            deviations.AddRange(list);
        }
    }
}
