/*
 * Registers, in the constructor, how each type in the nine-axis calibration state is created and
 * which named members go with it, so CustomJson's Stringify and Parse can round-trip a
 * _9AxisPreProcessor. Most InitJsonClass calls pair a factory that builds a placeholder instance
 * with a list of member names. The dictionary and vector types instead get explicit converters to
 * and from JToken.
 */
using Newtonsoft.Json.Linq;
using o0;
using o0.Geometry;
using o0.IMU;
using System.Collections.Generic;

namespace BelraLio
{
    /// <summary>
    /// JSON序列化有个问题是，属性也会存储和恢复，导致递归调用无限不循环。
    /// 解决之法是在构造函数中调用对应的初始化方法。
    /// 而那些序列化的字段可以不要。
    /// </summary>
    public class AttitudeJson : CustomJson
    {
        public AttitudeJson()
        {

            InitJsonClass<_9AxisPreProcessor>(
                () => new _9AxisPreProcessor(default, default, default, false),
                "AccByteIndex", "GyrByteIndex", "MagByteIndex", "ByteToAcc", "ByteToGyr", "ByteToMag", "GyrCalibrater", "MagCalibrater", "ByteReverseMS"
                );

            InitJsonClass<MagnetometerAutoCalibrater>(() => new MagnetometerAutoCalibrater(0.001, 1000, 0, 5),
                "CountPerLength", "EllipsoidFitting", "FitCountLeft", "FitThreshold", "LastTimestamp", "Lock", "MaxCount", "NewBlock", "NewBlockAccumulation", "Variance", "VectorByBlock");

            InitJsonClass<ByteToShorts>(() => new ByteToShorts(3, false), "ByteToShort");
            InitJsonClass<ByteToShort>(() => new ByteToShort(null, 10, false), "MinCount", "Reverse", "Short");
            InitJsonClass<MeanMaintainer<Vector<double>>>(() => new MeanMaintainer<Vector<double>>(), "Count", "Mean");
            InitJsonClass<ByteToShortByVariance>(() => new ByteToShortByVariance(10, false, 2), "Count", "Reverse", "Short", "ThresholdRate");

            InitJsonClass<EllipsoidFitting>(() => new EllipsoidFitting(default, null, default), "Center", "CorrectMatrixArray", "Radius");

            InitJsonClass<Dictionary<Vector<int>, Vector<double>>>(
                o => JToken.FromObject(o),
                jt =>
                {
                    var res = new Dictionary<Vector<int>, Vector<double>>();
                    foreach (var i in jt)
                    {
                        var item = (JProperty)i;
                        // JSON object keys are strings, so each Vector<int> key is recovered by
                        // parsing the property name as a JSON array. Only then is it converted,
                        // while the value is converted directly from the property value.
                        res[ParseByExporter<Vector<int>>(JArray.Parse(item.Name))] = ParseByExporter<Vector<double>>(item.Value);

                    }
                    return res;
                });
            // Vectors are written with JToken.FromObject and read back from a plain int[] or
            // double[] array. Both nested converters above depend on these two registrations.
            InitJsonClass<Vector<int>>(o => JToken.FromObject(o), jt => new Vector<int>(jt.ToObject<int[]>()));
            InitJsonClass<Vector<double>>(o => JToken.FromObject(o), jt => new Vector<double>(jt.ToObject<double[]>()));
        }
    }

}
