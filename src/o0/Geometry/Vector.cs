// The maker's o0 library (its DLL can't be had): written here with only the members the SDK uses.
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using o0.Num;

namespace o0.Geometry
{
    /// <summary>
    /// A three-component vector. Equal by value (so it can key a dictionary); serialises with
    /// Newtonsoft.Json as a JSON array [x, y, z], and ToString() is that array's text. The default
    /// value is (0, 0, 0). Arithmetic goes through Num&lt;T&gt;.
    /// </summary>
    public struct Vector<T> : IEnumerable<T>, IEquatable<Vector<T>>
    {
        public T x;
        public T y;
        public T z;

        /// <summary>Takes the first three values: x, y, z.</summary>
        public Vector(params T[] values)
        {
            x = values[0];
            y = values[1];
            z = values[2];
        }

        public double Length => Math.Sqrt(Convert.ToDouble(Dot(this, this)));

        public Vector<T> Normalized => this * (1 / Length);

        public static T Dot(Vector<T> a, Vector<T> b) =>
            Num<T>.Plus(Num<T>.Plus(Num<T>.Multiply(a.x, b.x), Num<T>.Multiply(a.y, b.y)), Num<T>.Multiply(a.z, b.z));

        public static Vector<T> Cross(Vector<T> a, Vector<T> b) => new Vector<T>(
            Num<T>.Minus(Num<T>.Multiply(a.y, b.z), Num<T>.Multiply(a.z, b.y)),
            Num<T>.Minus(Num<T>.Multiply(a.z, b.x), Num<T>.Multiply(a.x, b.z)),
            Num<T>.Minus(Num<T>.Multiply(a.x, b.y), Num<T>.Multiply(a.y, b.x)));

        public static Vector<T> operator +(Vector<T> a, Vector<T> b) =>
            new Vector<T>(Num<T>.Plus(a.x, b.x), Num<T>.Plus(a.y, b.y), Num<T>.Plus(a.z, b.z));

        public static Vector<T> operator -(Vector<T> a, Vector<T> b) =>
            new Vector<T>(Num<T>.Minus(a.x, b.x), Num<T>.Minus(a.y, b.y), Num<T>.Minus(a.z, b.z));

        /// <summary>Component by component.</summary>
        public static Vector<T> operator *(Vector<T> a, Vector<T> b) =>
            new Vector<T>(Num<T>.Multiply(a.x, b.x), Num<T>.Multiply(a.y, b.y), Num<T>.Multiply(a.z, b.z));

        /// <summary>Component by component.</summary>
        public static Vector<T> operator /(Vector<T> a, Vector<T> b) =>
            new Vector<T>(Num<T>.Divide(a.x, b.x), Num<T>.Divide(a.y, b.y), Num<T>.Divide(a.z, b.z));

        public static Vector<T> operator *(Vector<T> a, double rate) =>
            new Vector<T>(Num<T>.Rate(a.x, rate), Num<T>.Rate(a.y, rate), Num<T>.Rate(a.z, rate));

        public bool Equals(Vector<T> other) =>
            EqualityComparer<T>.Default.Equals(x, other.x) &&
            EqualityComparer<T>.Default.Equals(y, other.y) &&
            EqualityComparer<T>.Default.Equals(z, other.z);

        public override bool Equals(object obj) => obj is Vector<T> other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(x, y, z);

        public override string ToString() => JsonConvert.SerializeObject(this);

        public IEnumerator<T> GetEnumerator()
        {
            yield return x;
            yield return y;
            yield return z;
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
