/*
 * Declares conversion between a struct type T and bytes, for one value or for whole arrays, with
 * explicit offsets and counts into caller buffers; destinationOffset defaults to 0.
 */
namespace PRIROLOR.Platform.Data.Peltavel
{
	public interface IByteConverter<T> where T : struct
	{
		int ToBytes(T value, byte[] bytes, int offset, int count);
		T CreateFromBytes(byte[] bytes, int offset, int count);
		int ConvertToStructArray(int structSize, byte[] source, int sourceOffset, int byteCount, T[] destination, int destinationOffset = 0);
		int ConvertToByteArray(int structSize, T[] source, int sourceOffset, int count, byte[] destination, int destinationOffset = 0);
	}
}
