// The maker's o0 library (its DLL can't be had): written here with only the members the SDK uses.
using System;
using System.Collections.Generic;
using System.Linq;
using o0.Geometry;
using Matrix = MathNet.Numerics.LinearAlgebra.Matrix<double>;

namespace o0.IMU
{
    /// <summary>
    /// An ellipsoid (p - Center)^T M (p - Center) = 1 fitted to points by least squares, kept as
    /// its Center, its semi-axes (Radius, smallest first) and the correction matrix
    /// W = M^(1/2) that maps it onto the unit sphere: Correct(p) = W (p - Center).
    /// </summary>
    public class EllipsoidFitting
    {
        public Vector<double> Center;
        public Matrix CorrectMatrix;
        public Vector<double> Radius;

        /// <summary>CorrectMatrix as rows, the form a record keeps.</summary>
        public double[][] CorrectMatrixArray
        {
            get => CorrectMatrix?.ToRowArrays();
            set => CorrectMatrix = value == null ? null : Matrix.Build.DenseOfRowArrays(value);
        }

        public EllipsoidFitting(Vector<double> Center, Matrix CorrectMatrix, Vector<double> Radius)
        {
            this.Center = Center;
            this.CorrectMatrix = CorrectMatrix;
            this.Radius = Radius;
        }

        public Vector<double> Correct(Vector<double> p)
        {
            var d = p - Center;
            var m = CorrectMatrix;
            return new Vector<double>(
                m[0, 0] * d.x + m[0, 1] * d.y + m[0, 2] * d.z,
                m[1, 0] * d.x + m[1, 1] * d.y + m[1, 2] * d.z,
                m[2, 0] * d.x + m[2, 1] * d.y + m[2, 2] * d.z);
        }

        /// <summary>
        /// Least-squares fit of the quadric a x^2 + b y^2 + c z^2 + 2d xy + 2e xz + 2f yz + 2g x +
        /// 2h y + 2i z = 1 to the points (moved to their mean and scaled to unit spread first).
        /// Null when there are fewer than 9 points or the quadric is no ellipsoid.
        /// </summary>
        public static EllipsoidFitting Fit(IList<Vector<double>> points)
        {
            if (points.Count < 9)
                return null;
            var mean = new Vector<double>(points.Average(p => p.x), points.Average(p => p.y), points.Average(p => p.z));
            var scale = Math.Sqrt(points.Average(p => Vector<double>.Dot(p - mean, p - mean)));
            if (!(scale > 0))
                return null;

            var design = Matrix.Build.Dense(points.Count, 9);
            foreach (var i in points.Count.Range())
            {
                var q = (points[i] - mean) * (1 / scale);
                design[i, 0] = q.x * q.x;
                design[i, 1] = q.y * q.y;
                design[i, 2] = q.z * q.z;
                design[i, 3] = 2 * q.x * q.y;
                design[i, 4] = 2 * q.x * q.z;
                design[i, 5] = 2 * q.y * q.z;
                design[i, 6] = 2 * q.x;
                design[i, 7] = 2 * q.y;
                design[i, 8] = 2 * q.z;
            }
            var ones = MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Dense(points.Count, 1);
            var v = design.Svd(true).Solve(ones);

            var a = Matrix.Build.DenseOfArray(new double[,]
            {
                { v[0], v[3], v[4] },
                { v[3], v[1], v[5] },
                { v[4], v[5], v[2] },
            });
            var g = MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Dense(new[] { v[6], v[7], v[8] });
            // (q - c)^T A (q - c) = 1 + c^T A c with the centre c = -A^-1 g.
            var c = -a.Solve(g);
            var k = 1 + c * (a * c);
            var m = a / k;

            var evd = m.Evd(MathNet.Numerics.LinearAlgebra.Symmetricity.Symmetric);
            var values = evd.EigenValues.Select(e => e.Real).ToArray();
            if (values.Any(e => !(e > 0) || double.IsInfinity(e)))
                return null;

            // Back to the points' own units: p = mean + scale q.
            var vectors = evd.EigenVectors;
            var root = vectors * Matrix.Build.DenseOfDiagonalArray(values.Select(e => Math.Sqrt(e) / scale).ToArray()) * vectors.Transpose();
            var radius = values.Select(e => scale / Math.Sqrt(e)).OrderBy(r => r).ToArray();
            return new EllipsoidFitting(mean + new Vector<double>(c[0], c[1], c[2]) * scale, root, new Vector<double>(radius));
        }
    }
}
