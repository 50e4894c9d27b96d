using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace Core.Utils.Geometry;

/// <summary>
///     PointMapper class that transforms a point from one reference frame to another,
///     using at least 4 reference points (src_x, src_y, dst_x, dst_y)
/// </summary>
public class SimpleHomographyPointMapper : PointMapper
{
    /// <summary>
    /// Null until a fit succeeds; a null matrix is what marks the mapper as not learned.
    /// </summary>
    private double[,] HomographyMatrix;
    private const double Epsilon = 1e-9;
    private const string Magic = "SimpleHomographyPointMapper";

    public List<(double, double)> SrcPoints { get; private set; } = [];
    public List<(double, double)> DstPoints { get; private set; } = [];

    private double[,] InverseHomographyMatrix;

    #region Public Methods

    /// <summary>
    ///     Serializes the mapping to a string.
    /// </summary>
    /// <returns>Returns a string containing the serialized object.</returns>
    public override string Serialize()
    {
        var srcData = JsonSerializer.Serialize(SrcPoints.Select(p => new[] { p.Item1, p.Item2 }).ToList());
        var dstData = JsonSerializer.Serialize(DstPoints.Select(p => new[] { p.Item1, p.Item2 }).ToList());
        // Format: the prefix, then the source and destination JSON arrays, separated by " <> ".
        return $"{Magic} <> {srcData} <> {dstData}";
    }

    /// <summary>
    ///     Checks if string given is serialized from a PointMapper object.
    /// </summary>
    /// <param name="data">String to test for.</param>
    /// <returns>Returns true if string is valid, false if not.</returns>
    public static bool Is(string data)
    {
        if (string.IsNullOrEmpty(data))
        {
            return false;
        }

        // No comparison type is given, so StartsWith here uses culture-sensitive comparison.
        return data.StartsWith(Magic);
    }

    /// <summary>
    ///     Deserializes a PointMapper object from a serialized string.
    /// </summary>
    /// <param name="data">A string of the serialized PointMapper object.</param>
    /// <returns>Returns deserialized PointMapper.</returns>
    public static SimpleHomographyPointMapper Deserialize(string data)
    {
        if (!Is(data))
        {
            // Any parse or fit failure returns null; the exceptions thrown below are caught just
            // for that purpose.
            return null;
        }

        try
        {
            List<(double, double)> src =
                JsonSerializer.Deserialize<List<double[]>>(data.Split(" <> ")[1])?.Select(p => (p[0], p[1])).ToList();
            List<(double, double)> dst =
                JsonSerializer.Deserialize<List<double[]>>(data.Split(" <> ")[2])?.Select(p => (p[0], p[1])).ToList();

            if (src == null || dst == null)
            {
                throw new InvalidOperationException("Points can't be null.");
            }

            var mapper = new SimpleHomographyPointMapper();
            var outcome = mapper.LearnMapping(src.ToArray(), dst.ToArray());
            if (!string.IsNullOrEmpty(outcome))
            {
                throw new Exception(outcome);
            }

            return mapper;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the internal array itself, not a copy; it is null before learning.
    /// </summary>
    public double[,] GetHomography(bool inverse = false)
    {
        if (!inverse)
        {
            return HomographyMatrix;
        }

        return InverseHomographyMatrix;
    }

    /// <summary>
    ///     Learns the point mapping required to transform a point from one reference frame to another.
    ///     Requires at least 4 points to be given.
    /// </summary>
    /// <param name="srcPoints">Source points. (x, y)</param>
    /// <param name="dstPoints">Destination points. (x, y)</param>
    /// <returns>Returns result, empty if success, otherwise error message.</returns>
    public override string LearnMapping((double x, double y)[] srcPoints, (double x, double y)[] dstPoints)
    {
        // Cleared first, so after a failed fit IsLearned is false even if an earlier fit had
        // succeeded.
        HomographyMatrix = null;
        InverseHomographyMatrix = null;
        string outcome;
        if (srcPoints == null || dstPoints == null)
        {
            return "PointMapper_PointsIsNull";
        }

        double[,] matrix;
        // Exactly four pairs give an exact 8x8 solve; any other count takes the least-squares
        // path, which also checks lengths and the minimum count.
        if (srcPoints.Length == 4 && dstPoints.Length == 4)
        {
            (matrix, outcome) = ComputeHomography4(srcPoints, dstPoints);
        }
        else
        {
            (matrix, outcome) = ComputeHomography(srcPoints, dstPoints);
        }

        if (!string.IsNullOrEmpty(outcome))
        {
            return outcome;
        }

        double[,] invMatrix;
        // The inverse is fitted again from the swapped pairs rather than by inverting the matrix;
        // with more than four points the two fits need not be exact inverses of each other.
        if (srcPoints.Length == 4 && dstPoints.Length == 4)
        {
            (invMatrix, outcome) = ComputeHomography4(dstPoints, srcPoints);
        }
        else
        {
            (invMatrix, outcome) = ComputeHomography(dstPoints, srcPoints);
        }

        if (!string.IsNullOrEmpty(outcome))
        {
            return outcome;
        }

        // The matrices are assigned only after both fits succeed, so a mapper is never left with a
        // forward matrix and no inverse.
        HomographyMatrix = matrix;
        InverseHomographyMatrix = invMatrix;

        SrcPoints.Clear();
        SrcPoints.AddRange(srcPoints);

        DstPoints.Clear();
        DstPoints.AddRange(dstPoints);
        return string.Empty;
    }

    private static (double[,], string) ComputeHomography4((double x, double y)[] srcPoints,
        (double x, double y)[] dstPoints)
    {
        // h22 is fixed at 1, which leaves eight unknowns. Each pair gives two rows from u = (h00·x
        // + h01·y + h02) / (h20·x + h21·y + 1), multiplied out to be linear.
        var A_matrix = new double[8, 8];
        var b_vector = new double[8];
        for (var i = 0; i < 4; i++)
        {
            (double x, double y) src = srcPoints[i];
            (double x, double y) dst = dstPoints[i];
            int eq_x_idx = 2 * i;
            int eq_y_idx = 2 * i + 1;

            A_matrix[eq_x_idx, 0] = src.x;
            A_matrix[eq_x_idx, 1] = src.y;
            A_matrix[eq_x_idx, 2] = 1.0;
            A_matrix[eq_x_idx, 3] = 0.0;
            A_matrix[eq_x_idx, 4] = 0.0;
            A_matrix[eq_x_idx, 5] = 0.0;
            A_matrix[eq_x_idx, 6] = -src.x * dst.x;
            A_matrix[eq_x_idx, 7] = -src.y * dst.x;
            b_vector[eq_x_idx] = dst.x;

            A_matrix[eq_y_idx, 0] = 0.0;
            A_matrix[eq_y_idx, 1] = 0.0;
            A_matrix[eq_y_idx, 2] = 0.0;
            A_matrix[eq_y_idx, 3] = src.x;
            A_matrix[eq_y_idx, 4] = src.y;
            A_matrix[eq_y_idx, 5] = 1.0;
            A_matrix[eq_y_idx, 6] = -src.x * dst.y;
            A_matrix[eq_y_idx, 7] = -src.y * dst.y;
            b_vector[eq_y_idx] = dst.y;
        }

        var A_LU_flat = new double[64];
        for (var r = 0; r < 8; r++)
        {
            for (var c = 0; c < 8; c++)
            {
                A_LU_flat[r * 8 + c] = A_matrix[r, c];
            }
        }

        var p_vec = new uint[8];
        var outcome = LUPDecomposition(A_LU_flat, p_vec, 8, Epsilon);
        if (!string.IsNullOrEmpty(outcome))
        {
            return (null, outcome);
        }

        var h_solution = new double[8];
        outcome = SolveLUPSystem(A_LU_flat, p_vec, h_solution, b_vector, 8, Epsilon);
        if (!string.IsNullOrEmpty(outcome))
        {
            return (null, outcome);
        }

        var homographyMatrix = new double[3, 3];
        homographyMatrix[0, 0] = h_solution[0];
        homographyMatrix[0, 1] = h_solution[1];
        homographyMatrix[0, 2] = h_solution[2];
        homographyMatrix[1, 0] = h_solution[3];
        homographyMatrix[1, 1] = h_solution[4];
        homographyMatrix[1, 2] = h_solution[5];
        homographyMatrix[2, 0] = h_solution[6];
        homographyMatrix[2, 1] = h_solution[7];
        homographyMatrix[2, 2] = 1.0;

        for (var r = 0; r < 3; r++)
        {
            for (var c = 0; c < 3; c++)
            {
                // -0.0 == 0.0 is true, so every zero, whatever its sign, is written back as +0.0.
                if (homographyMatrix[r, c] == -0.0)
                {
                    homographyMatrix[r, c] = 0.0;
                }
            }
        }

        return (homographyMatrix, string.Empty);
    }

    private static (double[,], string) ComputeHomography((double x, double y)[] srcPoints,
        (double x, double y)[] dstPoints)
    {
        // Pairs must match one to one; each pair adds two equations.
        if (srcPoints.Length != dstPoints.Length)
        {
            return (null, "FieldMapping_PointMapper_srcPointLength");
        }

        if (srcPoints.Length < 4 || dstPoints.Length < 4)
        {
            return (null, "FieldMapping_PointMapper_AtLeast4Point");
        }

        var numPoints = srcPoints.Length;
        var numEquations = 2 * numPoints;
        var A_matrix = new double[numEquations, 8];
        var b_vector = new double[numEquations];

        for (var i = 0; i < numPoints; i++)
        {
            (double x, double y) src = srcPoints[i];
            (double x, double y) dst = dstPoints[i];
            var eq_x_idx = 2 * i;
            var eq_y_idx = eq_x_idx + 1;

            A_matrix[eq_x_idx, 0] = src.x;
            A_matrix[eq_x_idx, 1] = src.y;
            A_matrix[eq_x_idx, 2] = 1.0;
            A_matrix[eq_x_idx, 3] = 0.0;
            A_matrix[eq_x_idx, 4] = 0.0;
            A_matrix[eq_x_idx, 5] = 0.0;
            A_matrix[eq_x_idx, 6] = -src.x * dst.x;
            A_matrix[eq_x_idx, 7] = -src.y * dst.x;
            b_vector[eq_x_idx] = dst.x;

            A_matrix[eq_y_idx, 0] = 0.0;
            A_matrix[eq_y_idx, 1] = 0.0;
            A_matrix[eq_y_idx, 2] = 0.0;
            A_matrix[eq_y_idx, 3] = src.x;
            A_matrix[eq_y_idx, 4] = src.y;
            A_matrix[eq_y_idx, 5] = 1.0;
            A_matrix[eq_y_idx, 6] = -src.x * dst.y;
            A_matrix[eq_y_idx, 7] = -src.y * dst.y;
            b_vector[eq_y_idx] = dst.y;
        }

        // Normal equations: the 8x8 system AᵀA·h = Aᵀb gives the least-squares h for 2N equations.
        double[,] A_T_matrix = Transpose(A_matrix);
        double[,] ATA_matrix = Multiply(A_T_matrix, A_matrix);
        double[] ATb_vector = Multiply(A_T_matrix, b_vector);

        var dimN = 8;
        var A_LU_flat = new double[dimN * dimN];
        for (var r = 0; r < dimN; r++)
        {
            for (var c = 0; c < dimN; c++)
            {
                A_LU_flat[r * dimN + c] = ATA_matrix[r, c];
            }
        }

        var p_vec = new uint[dimN];

        // Fails if three or more points are collinear or repeat in a way that leaves AᵀA singular
        // to within Epsilon.
        var outcome = LUPDecomposition(A_LU_flat, p_vec, (uint)dimN, Epsilon);
        if (!string.IsNullOrEmpty(outcome))
        {
            return (null, outcome);
        }

        var h_solution = new double[dimN];
        outcome = SolveLUPSystem(A_LU_flat, p_vec, h_solution, ATb_vector, (uint)dimN, Epsilon);
        if (!string.IsNullOrEmpty(outcome))
        {
            return (null, outcome);
        }

        var x =
            new[,]
            {
                { h_solution[0], h_solution[1], h_solution[2] }, { h_solution[3], h_solution[4], h_solution[5] },
                { h_solution[6], h_solution[7], 1.0 }
            };
        return (x, string.Empty);
    }

    /// <inheritdoc />
    public override IEnumerable<(double src_x, double src_y, double dst_x, double dst_y)> GetPairedPoints()
    {
        var result = new List<(double src_x, double src_y, double dst_x, double dst_y)>();
        // The count is the shorter of the two lists; both are equal after a successful fit.
        for (var i = 0; i < Math.Min(SrcPoints.Count, DstPoints.Count); i++)
        {
            result.Add((SrcPoints[i].Item1, SrcPoints[i].Item2, DstPoints[i].Item1, DstPoints[i].Item2));
        }

        return result;
    }

    /// <summary>
    ///     Transforms a single point using the mapping to get a new destination point.
    ///     Works both ways, as a true inverse will be calculated.
    /// </summary>
    /// <param name="p">Point of which to calculate destination.</param>
    /// <returns>Projected point</returns>
    public override (double x, double y) TransformPoint((double x, double y) p)
    {
        if (!IsLearned())
        {
            throw new InvalidOperationException("Mapping has not been learned. Call LearnMapping() first.");
        }

        return Transform_H(p, HomographyMatrix);
    }

    /// <summary>
    ///     Transforms a single point using the mapping to get the source point.
    ///     Works both ways, as a true inverse will be calculated.
    /// </summary>
    /// <param name="p">Point of which to calculate source.</param>
    /// <returns>Source point</returns>
    public override (double x, double y) InverseTransformPoint((double x, double y) p)
    {
        if (!IsLearned())
        {
            throw new InvalidOperationException("Mapping has not been learned. Call LearnMapping() first.");
        }

        return Transform_H(p, InverseHomographyMatrix);
    }

    private static (double, double) Transform_H((double x, double y) p, double[,] H)
    {
        if (H == null)
        {
            return (double.NaN, double.NaN);
        }

        // Homogeneous coordinates: with w = 2 and u = 10, x = 5.
        var u_n = H[0, 0] * p.x + H[0, 1] * p.y + H[0, 2];
        var v_n = H[1, 0] * p.x + H[1, 1] * p.y + H[1, 2];
        var w_n = H[2, 0] * p.x + H[2, 1] * p.y + H[2, 2];

        // Points that map to or near infinity (the line where w = 0) return NaN instead of huge
        // values.
        if (Math.Abs(w_n) < Epsilon)
        {
            return (double.NaN, double.NaN);
        }

        return (u_n / w_n, v_n / w_n);
    }

    public override bool IsLearned()
    {
        return HomographyMatrix != null;
    }

    #endregion

    #region Private Helpers

    /// <summary>
    ///     Helper function to print a 2D array (matrix).
    /// </summary>
    /// <param name="matrix">Source Matrix</param>
    /// <param name="name">Matrix Name</param>
    public static void PrintMatrix(double[,] matrix, string name)
    {
        if (matrix == null)
        {
            // Writes straight to the console.
            Console.WriteLine(name + " is null.");
            return;
        }

        Console.WriteLine($"{name} ({matrix.GetLength(0)}x{matrix.GetLength(1)}):");
        for (var i = 0; i < matrix.GetLength(0); i++)
        {
            for (var j = 0; j < matrix.GetLength(1); j++)
            {
                Console.Write(matrix[i, j].ToString("F6", CultureInfo.InvariantCulture).PadLeft(12));
            }

            Console.WriteLine();
        }
    }

    /// <summary>
    ///     Tests homography mapping with given source and destination points.
    /// </summary>
    /// <param name="src">Source</param>
    /// <param name="dest">Destination</param>
    private static void TestHomography((double, double)[] src, (double, double)[] dest)
    {
        var tolerance = 1e-5;

        try
        {
            var mapper = new SimpleHomographyPointMapper();
            // The outcome is ignored; if the fit fails, TransformPoint throws, and the catch
            // reports it.
            mapper.LearnMapping(src, dest);

            PrintMatrix(mapper.HomographyMatrix, "Calculated H (C#)");

            Console.WriteLine("Verifying transformation (C#):");

            var allMatch = true;
            for (var i = 0; i < src.Length; i++)
            {
                (double, double) transformedPoint = mapper.TransformPoint(src[i]);

                var xMatch = Math.Abs(transformedPoint.Item1 - dest[i].Item1) < tolerance;
                var yMatch = Math.Abs(transformedPoint.Item2 - dest[i].Item2) < tolerance;

                Console.WriteLine(
                    $"  Src: {src[i]} -> Transformed: {transformedPoint} (Expected Dest: {dest[i]}) - Match: {xMatch && yMatch}");
                if (!xMatch || !yMatch)
                {
                    allMatch = false;
                    Console.WriteLine(
                        $"     Mismatch details: dX = {Math.Abs(transformedPoint.Item1 - dest[i].Item1):E2}, dY = {Math.Abs(transformedPoint.Item2 - dest[i].Item2):E2}");
                }
            }

            if (allMatch)
            {
                Console.WriteLine("  Verification SUCCESSFUL.");
            }
            else
            {
                Console.WriteLine("  Verification FAILED for one or more points.");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("  Error during test: " + ex.Message);
        }

        Console.WriteLine(new string('-', 40));
    }

    #endregion

    #region Private Math Functions

    /// <summary>
    ///     Performs LU Decomposition with Partial Pivoting (LUP) on an N x N matrix A.
    ///     The decomposition is PA = LU, where P is a permutation matrix, L is a unit
    ///     lower-triangular matrix, and U is an upper-triangular matrix.
    ///     The L and U factors are stored in-place within matrix A_LU_flat.
    ///     The permutation is stored in permutation_vec.
    /// </summary>
    /// <remarks>
    ///     This algorithm implements the Doolittle method.
    ///     Matrix A_LU_flat is an N x N matrix stored in row-major order.
    ///     On input, A_LU_flat[i*n+j] contains the element a_ij of the original matrix.
    ///     On output, A_LU_flat will contain both L and U matrices stored in a compact form.
    ///     Specifically, A_LU_flat[i*n+j] for j > i will store the corresponding element of U (u_ij).
    ///     A_LU_flat[i*n+j] for i > j will store the corresponding multiplier of L (l_ij), i.e., the sub-diagonal elements.
    ///     The diagonal elements of L (all 1s) are not stored and assumed.
    ///     permutation_vec will store the row permutations. If permutation_vec[k] = i, it means that
    ///     in the k-th step of Gaussian elimination with pivoting, row i was chosen as the pivot row.
    ///     This is equivalent to applying P to A, so PA = LU.
    ///     The function modifies A_LU_flat in place and populates permutation_vec.
    ///     p_vec should be initialized to [0, 1, ..., n-1] before calling this function typically,
    ///     though this function will handle the initialization internally if it's not pre-filled as a
    ///     simple sequence, ensuring it always starts as an identity permutation.
    /// </remarks>
    /// <param name="A_LU_flat">Input/Output: The N x N matrix to decompose, stored as a flat array (row-major).</param>
    /// <param name="permutation_vec">Output: A vector storing the permutation of rows (size n).</param>
    /// <param name="n">The dimension of the square matrix A.</param>
    /// <param name="tolerance">Input: A small epsilon value to catch zero pivots.</param>
    /// <returns>Error message if singularity is detected; empty string on success.</returns>
    private static string LUPDecomposition(double[] A_LU_flat, uint[] permutation_vec, uint n, double tolerance)
    {
        uint i, j, k;

        // The permutation is reset here, so callers need not fill it in.
        for (i = 0; i < n; ++i)
        {
            permutation_vec[i] = i;
        }

        for (k = 0; k < n - 1; ++k)
        {
            var pivotRowIdx = k;

            for (i = k + 1; i < n; ++i)
            {
                // Rows are accessed through the permutation, so no rows are physically swapped;
                // the entry for row i and column k is at p[i]*n + k.
                if (Math.Abs(A_LU_flat[permutation_vec[i] * n + k]) >
                    Math.Abs(A_LU_flat[permutation_vec[pivotRowIdx] * n + k]))
                {
                    pivotRowIdx = i;
                }
            }

            (permutation_vec[k], permutation_vec[pivotRowIdx]) = (permutation_vec[pivotRowIdx], permutation_vec[k]);

            // Pivots below the tolerance count as singular. The last diagonal is never tested
            // here; SolveLUPSystem handles it.
            if (Math.Abs(A_LU_flat[permutation_vec[k] * n + k]) < tolerance)
            {
                return "PointMapper_LUPDecomposition_Error";
            }

            for (i = k + 1; i < n; ++i)
            {
                // The L multiplier is stored in place of the eliminated entry.
                A_LU_flat[permutation_vec[i] * n + k] /= A_LU_flat[permutation_vec[k] * n + k];

                for (j = k + 1; j < n; ++j)
                {
                    A_LU_flat[permutation_vec[i] * n + j] -= A_LU_flat[permutation_vec[k] * n + j] *
                                                             A_LU_flat[permutation_vec[i] * n + k];
                }
            }
        }

        return string.Empty;
    }

    /// <summary>
    ///     Solves the linear system LUx = Pb for x using forward and backward substitution.
    ///     LU decomposition is given as LU_flat and permutation p.
    ///     Right-side vector b is given, solution will be placed in x.
    /// </summary>
    /// <param name="LU_flat">LU input</param>
    /// <param name="p">Permutation vector</param>
    /// <param name="x">Result vector</param>
    /// <param name="b">Right-side vector</param>
    /// <param name="n">Dimension</param>
    /// <param name="tolerance">Epsilon for zero</param>
    /// <returns>Error message if singularity is detected; empty string on success.</returns>
    private static string SolveLUPSystem(double[] LU_flat, uint[] p, double[] x, double[] b, uint n, double tolerance)
    {
        int i, j;

        for (i = 0; i < n; ++i)
        {
            // Forward substitution with L, taking b in permuted order; L's diagonal is an implied
            // 1.
            x[i] = b[p[i]];
            for (j = 0; j < i; ++j)
            {
                x[i] -= LU_flat[p[i] * n + (uint)j] * x[j];
            }
        }

        for (i = (int)n - 1; i >= 0; --i)
        {
            for (j = i + 1; j < n; ++j)
            {
                x[i] -= LU_flat[p[i] * n + (uint)j] * x[j];
            }

            // A near-zero diagonal is accepted only if the residual is also near zero; the
            // component is then set to 0 instead of dividing.
            if (Math.Abs(LU_flat[p[i] * n + (uint)i]) < tolerance)
            {
                if (Math.Abs(x[i]) > tolerance)
                {
                    return "PointMapper_SolveLUPSystem_Error";
                }

                x[i] = 0;
            }
            else
            {
                x[i] /= LU_flat[p[i] * n + (uint)i];
            }
        }

        return string.Empty;
    }

    private static double[,] Transpose(double[,] matrix)
    {
        var rows = matrix.GetLength(0);
        var cols = matrix.GetLength(1);
        var result = new double[cols, rows];
        for (var r = 0; r < rows; r++)
        {
            for (var c = 0; c < cols; c++)
            {
                result[c, r] = matrix[r, c];
            }
        }

        return result;
    }

    /// <summary>
    ///     Multiplies two matrices A and B.
    /// </summary>
    /// <param name="A">Matrix A</param>
    /// <param name="B">Matrix B</param>
    /// <returns>Resulting Matrix</returns>
    private static double[,] Multiply(double[,] A, double[,] B)
    {
        var aRows = A.GetLength(0);
        var aCols = A.GetLength(1);
        var bCols = B.GetLength(1);
        var C = new double[aRows, bCols];
        for (var i = 0; i < aRows; i++)
        {
            for (var j = 0; j < bCols; j++)
            {
                // A's column count must equal B's row count; this is not checked.
                for (var k = 0; k < aCols; k++)
                {
                    C[i, j] += A[i, k] * B[k, j];
                }
            }
        }

        return C;
    }

    private static double[] Multiply(double[,] A, double[] x)
    {
        var rows = A.GetLength(0);
        var cols = A.GetLength(1);
        var res = new double[rows];
        for (var i = 0; i < rows; i++)
        {
            for (var j = 0; j < cols; j++)
            {
                res[i] += A[i, j] * x[j];
            }
        }

        return res;
    }

    #endregion
}
