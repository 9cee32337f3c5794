/*
 * RowMajor is 0, so a zero-initialized MatrixLayout is RowMajor.
 */
namespace PRIROLOR.Platform.Data
{
	public enum MatrixLayout
	{
		RowMajor,
		ColumnMajor
	}
}
