/*
 * Converts quaternions and three-component vectors between o0.Geometry double types and
 * UnityEngine float types. The to-Unity direction narrows each component to float, losing
 * precision and turning very large values into infinity.
 */
namespace o0.Bow
{
    public static class Extension
    {
        public static UnityEngine.Quaternion ToUnityQuaternion(this o0.Geometry.Quaternion q) =>
            new UnityEngine.Quaternion((float)q.x, (float)q.y, (float)q.z, (float)q.w);

        public static o0.Geometry.Quaternion Too0Quaternion(this UnityEngine.Quaternion q) =>
            new o0.Geometry.Quaternion(q.x, q.y, q.z, q.w, false);

        public static UnityEngine.Vector3 ToUnityVector(this o0.Geometry.Vector<double> v) =>
            new UnityEngine.Vector3((float)v.x, (float)v.y, (float)v.z);

        public static o0.Geometry.Vector<double> Too0Vector(this UnityEngine.Vector3 v) =>
            new o0.Geometry.Vector<double>((double)v.x, (double)v.y, (double)v.z);
    }
}
