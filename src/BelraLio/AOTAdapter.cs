/*
 * Sets the Plus, Minus, Multiply, Divide and Rate delegates of Num<Vector<double>> in a static
 * constructor, so they are assigned once, before AOTAdapter is first used.
 */
using o0.Geometry;
using o0.Num;

namespace BelraLio
{
    /// <summary>
    /// Mono AOT的时候，程序集之间跨越调用带Lambda的泛型方法，lambda表达式无法常规获取，需要通过静态块先获取
    /// </summary>
    public class AOTAdapter : UnityEngine.MonoBehaviour
    {
        static AOTAdapter()
        {
            Num<Vector<double>>.Plus = (x, y) => x + y;
            Num<Vector<double>>.Minus = (x, y) => x - y;
            Num<Vector<double>>.Multiply = (x, y) => x * y;
            Num<Vector<double>>.Divide = (x, y) => x / y;
            Num<Vector<double>>.Rate = (x, y) => x * y;
        }
    }
}
