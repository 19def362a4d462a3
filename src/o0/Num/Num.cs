// The maker's o0 library (its DLL can't be had): written here with only the members the SDK uses.
using System;
using System.Linq.Expressions;

namespace o0.Num
{
    /// <summary>
    /// Arithmetic on T through delegates. Each one is built from T's own operators the first time
    /// Num&lt;T&gt; is used (left null when T has no such operator); a caller may set them instead,
    /// as AOTAdapter_SDK does where code can't be generated at run time.
    /// </summary>
    public static class Num<T>
    {
        public static Func<T, T, T> Plus;
        public static Func<T, T, T> Minus;
        public static Func<T, T, T> Multiply;
        public static Func<T, T, T> Divide;
        /// <summary>The value scaled by a rate: value * rate.</summary>
        public static Func<T, double, T> Rate;

        static Num()
        {
            var a = Expression.Parameter(typeof(T), "a");
            var b = Expression.Parameter(typeof(T), "b");
            Plus = Binary(Expression.Add, a, b);
            Minus = Binary(Expression.Subtract, a, b);
            Multiply = Binary(Expression.Multiply, a, b);
            Divide = Binary(Expression.Divide, a, b);

            var r = Expression.Parameter(typeof(double), "r");
            try
            {
                Rate = Expression.Lambda<Func<T, double, T>>(Expression.Multiply(a, r), a, r).Compile();
            }
            catch (InvalidOperationException)
            {
                // No T * double operator (e.g. int): multiply as double and convert back.
                try
                {
                    var product = Expression.Multiply(Expression.Convert(a, typeof(double)), r);
                    Rate = Expression.Lambda<Func<T, double, T>>(Expression.Convert(product, typeof(T)), a, r).Compile();
                }
                catch (InvalidOperationException)
                {
                    Rate = null;
                }
            }
        }

        static Func<T, T, T> Binary(Func<Expression, Expression, BinaryExpression> make, ParameterExpression a, ParameterExpression b)
        {
            try
            {
                return Expression.Lambda<Func<T, T, T>>(make(a, b), a, b).Compile();
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }
    }
}
