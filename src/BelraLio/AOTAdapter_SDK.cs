/*
 * A static constructor registers plus, minus, multiply, divide and Rate (which also multiplies)
 * for Num<Vector<double>>, running once when the type is first used.
 */
using o0.Geometry;
using o0.IMU;
using o0.Num;
using UnityEngine;

namespace BelraLio
{
    public class AOTAdapter_SDK : MonoBehaviour
    {
        static AOTAdapter_SDK()
        {
            Num<Vector<double>>.Plus = (a, b) => a + b;
            Num<Vector<double>>.Minus = (a, b) => a - b;
            Num<Vector<double>>.Multiply = (a, b) => a * b;
            Num<Vector<double>>.Divide = (a, b) => a / b;
            Num<Vector<double>>.Rate = (a, b) => a * b;
        }
    }
}
