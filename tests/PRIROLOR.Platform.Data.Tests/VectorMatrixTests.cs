/*
 * Covers the slicing and copying rules of the vector, matrix and segment containers. Slices
 * resolve against a length; indexing a container with a slice gives a view that shares storage,
 * while DeepCopy and DeepenThisCopy give independent data. Matrices are row-major over a vector,
 * and the segment types add a second index into each segment. Most tests also check which bad
 * shapes or indices throw.
 */
using System.Collections;
using NUnit.Framework;
using PRIROLOR.Platform.Data;
using DataRange = PRIROLOR.Platform.Data.Range;

namespace PRIROLOR.Platform.Data.Tests;

public class VectorMatrixTests
{
    /// <summary>
    /// Vector holding 0 … n − 1, so each value equals its index.
    /// </summary>
    static Vector<int> Seq(int n) => new Vector<int>(Enumerable.Range(0, n).ToArray());

    [Test]
    public void SliceResolvesFirstLastLength()
    {
        var s = new Slice(1, SlicePosition.AfterStart, 1, SlicePosition.BeforeEnd, 3);
        // On length 10 the slice starts at 1 and steps by 3 up to the bound one before the end: 1,
        // 4, 7, so Last is 7 and Length is 3.
        Assert.That((s.First(10), s.Last(10), s.Length(10)), Is.EqualTo((1, 7, 3)));
        Assert.That((Slice.ReverseAll.First(4), Slice.ReverseAll.Length(4)), Is.EqualTo((3, 4)));
        // A start past the end gives an empty slice, not an error.
        Assert.That(new Slice(20, 5).Length(10), Is.EqualTo(0));
    }

    [Test]
    public void SliceRejectsBadArguments()
    {
        // A zero step, a negative start, contradictory bounds and a negative length are all
        // refused.
        Assert.Throws<ArgumentOutOfRangeException>(() => new Slice(0, 5, 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => new Slice(-1, 5));
        Assert.Throws<ArgumentException>(() => new Slice(5, SlicePosition.AfterStart, 1, SlicePosition.AfterStart, 1));
        Assert.Throws<ArgumentOutOfRangeException>(() => Slice.All.Length(-1));
    }

    [Test]
    public void VectorSliceIsSharedViewWithMultipliedStride()
    {
        var v = Seq(10);
        // Picks indices 1, 3, 5, 7 and 9; slicing again at 1 with step 2 picks 3 and 7, which is a
        // stride of 4 into v.
        var odd = v[new Slice(1, 5, 2)];
        var everyOther = odd[new Slice(1, 2, 2)];
        Assert.That(everyOther.ToArray(), Is.EqualTo(new[] { 3, 7 }));
        // The view shares storage, so the write shows up in v.
        everyOther[0] = 99;
        Assert.That(v[3], Is.EqualTo(99));
        v[new Slice(0, 2)] = new Vector<int>(new[] { -1, -2 });
        Assert.That(v.Take(3), Is.EqualTo(new[] { -1, -2, 2 }));
        // Assigning through a slice needs equal lengths, and 3 against 2 throws.
        Assert.Throws<ArgumentException>(() => v[new Slice(0, 3)] = new Vector<int>(2));
    }

    [Test]
    public void VectorCopiesAndIndexChecks()
    {
        var v = Seq(5);
        var view = v.ShallowCopy();
        // DeepenThisCopy gives the shallow copy its own storage before the write, so v[0] stays 0.
        view.DeepenThisCopy()[0] = 42;
        Assert.That(v[0], Is.EqualTo(0));
        // DeepCopy with an index list picks elements in the given order.
        Assert.That(v.DeepCopy(new[] { 4, 1 }).ToArray(), Is.EqualTo(new[] { 4, 1 }));
        Assert.Throws<ArgumentOutOfRangeException>(() => v.DeepCopy(new[] { 5 }));
        Assert.Throws<ArgumentOutOfRangeException>(() => _ = v[5]);
        Assert.Throws<ArgumentException>(() => v.CopyTo(new Vector<int>(2), 3, 0, 0));
    }

    [Test]
    public void VectorAppliesFunctions()
    {
        // The view holds 0 and 2.
        var v = Seq(4)[new Slice(0, 2, 2)];
        Assert.That(v.Apply(x => x * 10).ToArray(), Is.EqualTo(new[] { 0, 20 }));
        // The reducing overload passes the data as ArraySegments and accumulates into r: 0 + 2 =
        // 2.
        int sum = v.Apply<int>((ArraySegment<int> s, int n, ref int r) => { foreach (var x in s) r += x; });
        Assert.That(sum, Is.EqualTo(2));
        // A supplied output vector must match the input length.
        Assert.Throws<ArgumentException>(() => Seq(3).Apply(x => x, new Vector<int>(2)));
    }

    [Test]
    public void VectorAsNonGenericListIsFixedSize()
    {
        IList list = Seq(3);
        Assert.That((list.IndexOf(2), list.Contains(7), list.IsFixedSize), Is.EqualTo((2, false, true)));
        Assert.Throws<NotSupportedException>(() => list.Add(1));
    }

    [Test]
    public void MatrixRowsColumnsSlicesAndTranspose()
    {
        // A 3 × 4 row-major matrix over 0 … 11, so m[r, c] = 4r + c and m[2, 1] = 9.
        var m = new Matrix<int>(Seq(12), 3, 4);
        Assert.That(m[2, 1], Is.EqualTo(9));
        Assert.That(m.GetRow(1).ToArray(), Is.EqualTo(new[] { 4, 5, 6, 7 }));
        Assert.That(m.GetColumn(2).ToArray(), Is.EqualTo(new[] { 2, 6, 10 }));
        // Rows 0 and 2 of column 3 hold 3 and 11.
        Assert.That(m[new Slice(0, 2, 2), 3].ToArray(), Is.EqualTo(new[] { 3, 11 }));
        Assert.That(m.Diagonal().ToArray(), Is.EqualTo(new[] { 0, 5, 10 }));
        var t = m.Transpose();
        // Transpose swaps the shape to 4 × 3, so t[1, 2] = m[2, 1] = 9.
        Assert.That((t.RowCount, t[1, 2]), Is.EqualTo((4, 9)));
        // Rows 1–2 and columns 1–2 give 5, 6, 9, 10.
        var part = m.DeepCopy(new Slice(1, 2), new Slice(1, 2));
        Assert.That(part.AsVector.ToArray(), Is.EqualTo(new[] { 5, 6, 9, 10 }));
        m.SetColumn(0, new Vector<int>(new[] { 7, 7, 7 }));
        Assert.That(m.GetRow(2)[0], Is.EqualTo(7));
    }

    [Test]
    public void MatrixRejectsBadShapesAndIndices()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => new Matrix<int>(Seq(4), 0, 4));
        // Five elements cannot fill a 2 × 3 matrix.
        Assert.Throws<ArgumentException>(() => new Matrix<int>(Seq(5), 2, 3));
        var m = new Matrix<int>(2, 2);
        Assert.Throws<ArgumentOutOfRangeException>(() => _ = m[2, 0]);
        Assert.Throws<ArgumentOutOfRangeException>(() => m.SetRow(0, new Vector<int>(1)));
        Assert.Throws<ArgumentNullException>(() => m.SetColumn(0, null));
    }

    [Test]
    public void SegmentVectorCopiesAndSetsAcrossSegments()
    {
        var sv = new SegmentVector<int>(3, 4);
        // Writes the vector into position 2 of each of the three segments, so sv[i, 2] = i + 1.
        sv.SetSegment(new Vector<int>(new[] { 1, 2, 3 }), Slice.All, 2);
        Assert.That(sv[1, 2], Is.EqualTo(2));
        // A step of −1 over the segments reads position 2 back as 3, 2, 1.
        Assert.That(sv.DeepCopy(new Slice(-1), 2).ToArray(), Is.EqualTo(new[] { 3, 2, 1 }));
        var narrow = sv.AlmostShallowCopy(new Slice(1, 2), new DataRange(1, 2));
        // The narrow copy keeps segments 1–2 and positions 1–2 within each, so narrow[0, 1] is
        // sv[1, 2] = 2.
        Assert.That((narrow.Count, narrow[0].Count, narrow[0, 1]), Is.EqualTo((2, 2, 2)));
        var copy = sv.DeepCopy(Slice.All, new Slice(2, 1));
        copy[0, 0] = 50;
        // The deep copy is independent, so sv[0, 2] keeps 1.
        Assert.That(sv[0, 2], Is.EqualTo(1));
    }

    [Test]
    public void SegmentVectorChecksMissingData()
    {
        var sv = new SegmentVector<int>(2);
        // With only a segment count given there is no data, so both reading and SetSegment throw
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => _ = sv[0, 0]);
        Assert.Throws<InvalidOperationException>(() => sv.SetSegment(new Vector<int>(2), Slice.All, 0));
        // A one-element vector cannot fill two segments.
        Assert.Throws<ArgumentException>(() => new SegmentVector<int>(2, 1).SetSegment(new Vector<int>(1), Slice.All, 0));
    }

    [Test]
    public void SegmentMatrixTakesOneValuePerSegment()
    {
        var sm = new SegmentMatrix<double>(2, 2, 3);
        sm[1, 0, 2] = 5;
        // The plane holds position 2 of every row and column.
        var plane = sm.DeepCopy(Slice.All, Slice.All, 2);
        Assert.That((plane[1, 0], plane[0, 0]), Is.EqualTo((5.0, 0.0)));
        // GetRow returns the segments themselves, read here through their underlying array.
        Assert.That(sm.GetRow(1)[0].Array[2], Is.EqualTo(5.0));
    }

    [Test]
    public void MatrixOfVectorsHoldsOneVectorPerCell()
    {
        var mv = new MatrixOfVectors<float>(2, 3, 4);
        mv[1, 2][3] = 1.5f;
        // AsVector is row-major, so index 5 is cell (1, 2) in the 2 × 3 layout.
        Assert.That((mv.RowCount, mv.ColumnCount, mv[1, 2].Count, mv.AsVector[5][3]), Is.EqualTo((2, 3, 4, 1.5f)));
    }

    [Test]
    public void DataSegmentWrapsArrayRange()
    {
        var seg = DataSegment.Create(new[] { 1, 2, 3, 4 }, 1, 2);
        // The segment covers 2 and 3, so GetValue(1) returns 3, boxed.
        Assert.That((seg.ElementType, seg.Count, seg.GetValue(1)), Is.EqualTo((typeof(int), 2, (object)3)));
        var dst = new DataSegment<int>(new int[3], 0, 3);
        // Copies two elements from index 0 of seg to index 1 of dst.
        DataSegment<int>.Copy((DataSegment<int>)seg, 0, dst, 1, 2);
        Assert.That(dst.Array, Is.EqualTo(new[] { 0, 2, 3 }));
        // Asking for 3 elements exceeds seg's count of 2.
        Assert.Throws<ArgumentException>(() => DataSegment<int>.Copy(dst, (DataSegment<int>)seg, 3));
        Assert.Throws<ArgumentNullException>(() => DataSegment.Create(null, 0, 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => dst.GetValue(3));
    }

    [Test]
    public void DiagonalOfTallMatrixHasMinDimensionElements()
    {
        var m = new Matrix<int>(Seq(8), 4, 2);
        // A 4 × 2 matrix has min(4, 2) = 2 diagonal elements: m[0, 0] = 0 and m[1, 1] = 3.
        Assert.That(m.Diagonal().ToArray(), Is.EqualTo(new[] { 0, 3 }));
    }

    [Test]
    public void ComplexExpKeepsDoubleRange()
    {
        var e = Complex.Exp(new Complex(100, 0));
        // e^100 ≈ 2.7e43 is above the float maximum of about 3.4e38, so equality holds only if the
        // computation stays in double.
        Assert.That(e.Real, Is.EqualTo(Math.Exp(100)));
    }

    [Test]
    public void SegmentVectorOverOffsetSegmentsSlicesAndCopiesTheRightSegments()
    {
        var segs = Enumerable.Range(0, 5).Select(i => new ArraySegment<int>(new[] { i })).ToArray();
        // With an outer offset of 2 and a count of 3, the vector sees the arrays holding 2, 3 and
        // 4.
        var sv = new SegmentVector<int>(new ArraySegment<ArraySegment<int>>(segs, 2, 3), 3, 1, 0);
        // Slicing and shallow copying must both respect that offset: the slice from 1 reads 3, and
        // the copy starts at 2.
        Assert.That(sv[new Slice(1, 2)][0, 0], Is.EqualTo(3));
        Assert.That(sv.ShallowCopy()[0, 0], Is.EqualTo(2));
    }

    [Test]
    public void SegmentVectorStridedViewDeepensToItsOwnElements()
    {
        var sv = new SegmentVector<int>(4, 1);
        sv.SetSegment(Seq(4), Slice.All, 0);
        // Step 2 picks segments 0 and 2, and deepening must copy those, not the first two.
        var view = sv[new Slice(0, 2, 2)].DeepenThisCopy();
        Assert.That((view[0, 0], view[1, 0]), Is.EqualTo((0, 2)));
    }

    [Test]
    public void VectorBulkApplyTakesLongerStridedSecondInput()
    {
        // The expected 0, 3, 6 requires b to reach the callback packed as 0, 2, 4, 6, because the
        // callback indexes it contiguously; the second input is longer than the first and is still
        // accepted.
        var sums = Seq(3).Apply<int, int>((a, b, r, n) => { for (int i = 0; i < n; i++) r.Array[r.Offset + i] = a.Array[a.Offset + i] + b.Array[b.Offset + i]; },
            Seq(8)[new Slice(0, 4, 2)], null);
        Assert.That(sums.ToArray(), Is.EqualTo(new[] { 0, 3, 6 }));
    }

    [Test]
    public void VectorSearchSkipsNullElements()
    {
        var v = new Vector<string>(new[] { null, "a" });
        // The null at index 0 must be skipped without error on every search path.
        Assert.That((((IList)v).IndexOf("a"), ((IList<string>)v).IndexOf("a"), ((ICollection<string>)v).Contains("b")), Is.EqualTo((1, 1, false)));
    }

    [Test]
    public void VectorOfVectorsOverOffsetSlicesAndCopiesTheRightVectors()
    {
        var data = Enumerable.Range(0, 5).Select(i => (IVector<int>)new Vector<int>(new[] { i })).ToArray();
        // Over the five vectors the view starts at vector 1, so the slice from 1 reads 2 and the
        // shallow copy reads 1.
        var vv = new VectorOfVectors<int>(data, 3, 1);
        Assert.That((vv[new Slice(1, 2)][0][0], vv.ShallowCopy()[0][0]), Is.EqualTo((2, 1)));
    }
}
