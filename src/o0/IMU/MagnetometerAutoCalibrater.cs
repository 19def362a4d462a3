// The maker's o0 library (its DLL can't be had): written here with only the members the SDK uses.
using System;
using System.Collections.Generic;
using System.Linq;
using o0.Geometry;

namespace o0.IMU
{
    /// <summary>
    /// Calibrates a magnetometer on the go. The readings are filed in blocks, cubes of side
    /// BlockLength / CountPerLength about the centre (BlockLength: the fitted mean radius about the
    /// fitted centre, or before a fit the length of the first reading about the origin), so that
    /// turning the device fills blocks around the field's sphere while a still device stays in one
    /// or two. The first reading of each block is kept; every FitStep new blocks (from MinFitBlocks blocks on,
    /// when they span all three dimensions) an ellipsoid is fitted to the kept readings. A fit whose
    /// Variance (mean square of |corrected reading| - 1) is at most FitThreshold is taken: Complete
    /// is true from then on, and readings come out corrected onto the unit sphere. After FitCountLeft
    /// more good fits the calibrater locks (stops collecting).
    /// </summary>
    public class MagnetometerAutoCalibrater
    {
        const int MinFitBlocks = 30;
        const int FitStep = 10;
        /// <summary>The smallest share of the blocks' direction spread on any axis (1/3 is even).</summary>
        const double MinSpread = 0.1;

        /// <summary>Blocks per BlockLength.</summary>
        public int CountPerLength;
        public EllipsoidFitting EllipsoidFitting;
        /// <summary>Good fits still to make before locking.</summary>
        public int FitCountLeft = 10;
        public double FitThreshold;
        /// <summary>Time stamp (ms) of the last reading collected.</summary>
        public double LastTimestamp;
        /// <summary>When true, readings are only corrected, no longer collected.</summary>
        public bool Lock;
        /// <summary>At most this many blocks are kept.</summary>
        public int MaxCount;
        /// <summary>Whether the last reading collected opened a block.</summary>
        public bool NewBlock;
        /// <summary>Blocks opened since the last fit.</summary>
        public int NewBlockAccumulation;
        /// <summary>Residual of the fit in use (double.MaxValue before one).</summary>
        public double Variance = double.MaxValue;
        public Dictionary<Vector<int>, Vector<double>> VectorByBlock = new Dictionary<Vector<int>, Vector<double>>();
        /// <summary>Readings closer in time (ms) than this to the last one collected are not collected.</summary>
        readonly double MinGapMS;

        public MagnetometerAutoCalibrater(double FitThreshold, int MaxCount, double MinGapMS, int CountPerLength)
        {
            this.FitThreshold = FitThreshold;
            this.MaxCount = MaxCount;
            this.MinGapMS = MinGapMS;
            this.CountPerLength = CountPerLength;
        }

        public bool Complete => EllipsoidFitting != null && Variance <= FitThreshold;

        /// <summary>Collects the reading (unless locked) and gives it corrected, or as it is before a good fit.</summary>
        public Vector<double> Update(Vector<double> reading, double timestamp)
        {
            if (!Lock && double.IsFinite(reading.x) && double.IsFinite(reading.y) && double.IsFinite(reading.z)
                && !(timestamp >= LastTimestamp && timestamp - LastTimestamp < MinGapMS))
                Collect(reading, timestamp);
            return Complete ? EllipsoidFitting.Correct(reading) : reading;
        }

        void Collect(Vector<double> reading, double timestamp)
        {
            var center = EllipsoidFitting?.Center ?? default;
            var length = BlockLength(reading);
            if (!(length > 0))
                return;
            LastTimestamp = timestamp;
            var d = (reading - center) * (CountPerLength / length);
            var block = new Vector<int>((int)Math.Round(d.x), (int)Math.Round(d.y), (int)Math.Round(d.z));
            NewBlock = !VectorByBlock.ContainsKey(block) && VectorByBlock.Count < MaxCount;
            if (!NewBlock)
                return;
            VectorByBlock[block] = reading;
            NewBlockAccumulation++;
            if (NewBlockAccumulation >= FitStep && VectorByBlock.Count >= MinFitBlocks)
                TryFit();
        }

        /// <summary>
        /// The fitted mean radius; before a fit the length of the first reading kept (blocks are
        /// never emptied or overwritten, so it stays the first, in a parsed record too).
        /// </summary>
        double BlockLength(Vector<double> reading)
        {
            if (EllipsoidFitting != null)
                return (EllipsoidFitting.Radius.x + EllipsoidFitting.Radius.y + EllipsoidFitting.Radius.z) / 3;
            return VectorByBlock.Count > 0 ? VectorByBlock.Values.First().Length : reading.Length;
        }

        void TryFit()
        {
            NewBlockAccumulation = 0;
            var points = VectorByBlock.Values.ToList();
            var fit = EllipsoidFitting.Fit(points);
            if (fit == null)
                return;
            var corrected = points.Select(fit.Correct).ToList();
            var variance = corrected.Average(p => (p.Length - 1) * (p.Length - 1));
            if (!(variance <= FitThreshold) || !SpansAllAxes(corrected))
                return;
            EllipsoidFitting = fit;
            Variance = variance;
            FitCountLeft--;
            if (FitCountLeft <= 0)
                Lock = true;
        }

        /// <summary>Whether the directions cover all three dimensions: the smallest eigenvalue of their mean d d^T.</summary>
        static bool SpansAllAxes(List<Vector<double>> points)
        {
            var spread = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(3, 3);
            foreach (var p in points)
            {
                var d = p.Normalized;
                var v = new[] { d.x, d.y, d.z };
                foreach (var i in 3.Range())
                    foreach (var j in 3.Range())
                        spread[i, j] += v[i] * v[j] / points.Count;
            }
            var smallest = spread.Evd(MathNet.Numerics.LinearAlgebra.Symmetricity.Symmetric).EigenValues.Min(e => e.Real);
            return smallest >= MinSpread;
        }
    }
}
