/*
 * Registers JSON handling for the IMU preprocessing and calibration types. Most types get a
 * factory that builds a default instance, plus the names of the members to carry. The dictionary
 * and vector types instead get one converter in each direction. The dictionary reader builds on
 * the Vector<int> and Vector<double> readers through ParseByExporter. All registrations happen in
 * the constructor, so they are in place once an instance exists.
 */
using System;
using System.Collections.Generic;
using o0.IMU;
using Newtonsoft.Json.Linq;
using o0.Geometry;

namespace BelraLio
{
    public class AttitudeJson_SDK : CustomJson_SDK
    {
        public AttitudeJson_SDK()
        {
            InitJsonClass<_9AxisPreProcessor>(() => new _9AxisPreProcessor(default, default, default, false), new[]
                {
                    "AccByteIndex",
                    "GyrByteIndex",
                    "MagByteIndex",
                    "ByteToAcc",
                    "ByteToGyr",
                    "ByteToMag",
                    "GyrCalibrater",
                    "MagCalibrater",
                    "ByteReverseMS"
                }
            );
            InitJsonClass<MagnetometerAutoCalibrater>(() => new MagnetometerAutoCalibrater(0.001, 1000, 0, 5), new[]
                {
                    "CountPerLength", "EllipsoidFitting", "FitCountLeft", "FitThreshold", "LastTimestamp", "Lock",
                    "MaxCount", "NewBlock", "NewBlockAccumulation", "Variance", "VectorByBlock"
                }
            );
            InitJsonClass<ByteToShorts>(() => new ByteToShorts(3, false), new[]
                {
                    "ByteToShort" //是ByteToShort类
                }
            );

            InitJsonClass<ByteToShort>(() => new ByteToShort(null, 10, false), new[]
                {
                    "MinCount", //类型是int
                    "Reverse", //类型是bool
                    "Short" //类型是Func<short, double>
                }
            );
            InitJsonClass<o0.MeanMaintainer<Vector<double>>>(() => new o0.MeanMaintainer<Vector<double>>(), new[]
                {
                    "Count", //类型是int
                    "Mean" //类型是Vector
                }
            );
            InitJsonClass<ByteToShortByVariance>(() => new ByteToShortByVariance(10, false, 2d), new[]
                {
                    "Count", //类型是int
                    "Reverse", //类型是bool
                    "Short", //类型是Func<short, double>,
                    "ThresholdRate" //类型是double
                }
            );
            InitJsonClass<EllipsoidFitting>(() => new EllipsoidFitting(default, null, default), new[]
                {
                    "Center", //类型是o0.Geometry.Vector<double>
                    "CorrectMatrixArray", //类型是MathNet.Numerics.LinearAlgebra.Matrix
                    "Radius" //类型是o0.Geometry.Vector<double>
                }
            );
            // On reading, each property name is parsed as the text of a JSON array and its value
            // becomes a Vector<double>. For example, "[1,2,3]" becomes a Vector<int> of 1, 2 and
            // 3. A repeated key keeps the last value, since the indexer overwrites.
            InitJsonClass<Dictionary<Vector<int>, Vector<double>>>(
                o => JToken.FromObject(o),
                jt =>
                {
                    var dict = new Dictionary<Vector<int>, Vector<double>>();
                    foreach (var iJt in jt)
                    {
                        // The cast expects every child of the token to be a property, so the token
                        // must be a JSON object; any other child throws InvalidCastException.
                        var jp = (JProperty)iJt;
                        var key = ParseByExporter<Vector<int>>(JArray.Parse(jp.Name));
                        var value = ParseByExporter<Vector<double>>(jp.Value);
                        dict[key] = value;
                    }

                    return dict;
                }
            );
            InitJsonClass<Vector<int>>(
                o => JToken.FromObject(o),
                jt => new Vector<int>(jt.ToObject<int[]>())
            );
            // Vectors are read from plain JSON arrays; for example, [0.5,1,2] gives a
            // three-component Vector<double>.
            InitJsonClass<Vector<double>>(
                o => JToken.FromObject(o),
                jt => new Vector<double>(jt.ToObject<double[]>())
            );
        }
    }
}
