// The maker's o0 library (its DLL can't be had): written here with only the members the SDK uses.
using System;

namespace o0.Geometry
{
    /// <summary>
    /// A rotation quaternion (x, y, z, w), with the same algebra as Unity's UnityEngine.Quaternion
    /// (Hamilton product; q * v rotates v; AngleAxis gives (axis * sin(a/2), cos(a/2))), so
    /// (x, y, z, w) can be handed to Unity as they are.
    /// </summary>
    public struct Quaternion
    {
        public double x;
        public double y;
        public double z;
        public double w;

        public static readonly Quaternion Identity = new Quaternion(0, 0, 0, 1, false);

        /// <param name="Normalize">true scales the four components to unit length.</param>
        public Quaternion(double x, double y, double z, double w, bool Normalize)
        {
            if (Normalize)
            {
                var length = Math.Sqrt(x * x + y * y + z * z + w * w);
                x /= length;
                y /= length;
                z /= length;
                w /= length;
            }
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        /// <summary>The opposite rotation (the conjugate of a unit quaternion).</summary>
        public Quaternion Inverse => new Quaternion(-x, -y, -z, w, true);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z,
            false);

        /// <summary>Rotates v (q v q^-1).</summary>
        public static Vector<double> operator *(Quaternion q, Vector<double> v)
        {
            var u = new Vector<double>(q.x, q.y, q.z);
            var t = Vector<double>.Cross(u, v) * 2;
            return v + t * q.w + Vector<double>.Cross(u, t);
        }

        /// <summary>Rotation by the angle (degrees) about the axis.</summary>
        public static Quaternion AngleAxis(double degrees, Vector<double> axis)
        {
            if (degrees == 0)
                return Identity;
            var half = degrees * Math.PI / 360;
            var n = axis.Normalized * Math.Sin(half);
            return new Quaternion(n.x, n.y, n.z, Math.Cos(half), false);
        }

        /// <summary>The shortest rotation that turns the direction of from onto that of to.</summary>
        public static Quaternion FromToRotation(Vector<double> from, Vector<double> to)
        {
            var f = from.Normalized;
            var t = to.Normalized;
            var d = Vector<double>.Dot(f, t);
            if (d < -0.999999)
            {
                // Opposite directions: half a turn about any axis square to from.
                var axis = Vector<double>.Cross(f, new Vector<double>(1, 0, 0));
                if (axis.Length < 1e-6)
                    axis = Vector<double>.Cross(f, new Vector<double>(0, 1, 0));
                return AngleAxis(180, axis);
            }
            var c = Vector<double>.Cross(f, t);
            return new Quaternion(c.x, c.y, c.z, 1 + d, true);
        }

        /// <summary>Spherical interpolation from a (t = 0) to b (t = 1) the short way round.</summary>
        public static Quaternion Slerp(Quaternion a, Quaternion b, double t)
        {
            var d = a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
            if (d < 0)
            {
                b = new Quaternion(-b.x, -b.y, -b.z, -b.w, false);
                d = -d;
            }
            double wa, wb;
            if (d > 0.9995)
            {
                wa = 1 - t;
                wb = t;
            }
            else
            {
                var angle = Math.Acos(d);
                var sin = Math.Sin(angle);
                wa = Math.Sin((1 - t) * angle) / sin;
                wb = Math.Sin(t * angle) / sin;
            }
            return new Quaternion(a.x * wa + b.x * wb, a.y * wa + b.y * wb, a.z * wa + b.z * wb, a.w * wa + b.w * wb, true);
        }

        public override string ToString() => $"({x}, {y}, {z}, {w})";
    }
}
