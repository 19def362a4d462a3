/*
 * Converts objects to and from Newtonsoft JSON tokens through two per-type tables: importers turn
 * an object into a JToken and exporters turn a JToken back into an object. The constructor fills
 * both tables for a few primitives, double[][] and bool?, and InitJsonClass adds types, either
 * with given converters or by copying named fields and properties through reflection. Stringify
 * and Parse go through ToJTokenByImporter and ParseByExporter, which recurse via
 * FetchJsonProperties and FetchFieldValues, so every member type of a registered class must be
 * registered too. Only one-dimensional arrays fall back to their element type; any other missing
 * type throws.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using System.Reflection;
using System;
using UnityEngine;
using Newtonsoft.Json;

namespace BelraLio
{
    public class CustomJson_SDK
    {
        /// <summary>
        /// Keyed by the exact runtime type from GetType, with no base-type or interface lookup, so
        /// a subclass of a registered class needs its own entry.
        /// </summary>
        public Dictionary<Type, Func<object, JToken>> importerDict = new Dictionary<Type, Func<object, JToken>>();

        public Dictionary<Type, Func<JToken, object>> exporterDict = new Dictionary<Type, Func<JToken, object>>();

        public CustomJson_SDK()
        {
            // 基础类
            importerDict.Add(typeof(short), (o) => JToken.FromObject(o));
            importerDict.Add(typeof(int), (o) => JToken.FromObject(o));
            importerDict.Add(typeof(long), (o) => JToken.FromObject(o));
            importerDict.Add(typeof(float), (o) => JToken.FromObject(o));
            importerDict.Add(typeof(double), (o) => JToken.FromObject(o));
            importerDict.Add(typeof(bool), (o) => JToken.FromObject(o));

            // 二维数组
            importerDict.Add(typeof(double[][]), (o) => JArray.FromObject(o));

            // 可以为空的
            importerDict.Add(typeof(bool?), (o) => JToken.FromObject(o));

            exporterDict.Add(typeof(short), (jt) => jt.ToObject<short>());
            exporterDict.Add(typeof(int), (jt) => jt.ToObject<int>());
            exporterDict.Add(typeof(long), (jt) => jt.ToObject<long>());
            exporterDict.Add(typeof(float), (jt) => jt.ToObject<float>());
            exporterDict.Add(typeof(double), (jt) => jt.ToObject<double>());
            exporterDict.Add(typeof(bool), (jt) => jt.ToObject<bool>());
            // The cast requires a JSON array token; any other token kind throws
            // InvalidCastException before ToObject runs.
            exporterDict.Add(typeof(double[][]), (jt) => ((JArray)jt).ToObject<double[][]>());
            exporterDict.Add(typeof(bool?), (jt) => jt.ToObject<bool?>());
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException if T is already in the importer table, built-in
        /// types included; a round trip through Stringify and Parse gives back the original only if
        /// the two converters are inverses.
        /// </summary>
        public void InitJsonClass<T>(Func<object, JToken> importer, Func<JToken, object> exporter)
        {
            Type t = typeof(T);
            importerDict.Add(t, importer);
            exporterDict.Add(t, exporter);
        }
        /// <summary>
        /// Registers T by reflection over the named members: the exporter builds a fresh instance
        /// with ctor and fills each member from the same-named JSON key, and the importer writes
        /// each member under its name into a new JObject.
        /// </summary>
        public void InitJsonClass<T>(Func<object> ctor, params String[] props)
        {
            Type t = typeof(T);
            exporterDict.Add(t, (JToken jt) =>
            {
                var newObject = ctor();
                this.FetchFieldValues(newObject, jt, props);
                return newObject;
            });

            importerDict.Add(t, (o) =>
            {
                JToken jt = new JObject();
                this.FetchJsonProperties(jt, o, props);
                return jt;
            });
        }

        /// <summary>
        /// 解析
        /// </summary>
        public T Parse<T>(String text)
        {
            // JToken.Parse throws on malformed text; a JSON null gives a null result, which the
            // cast turns into a NullReferenceException when T is a non-nullable value type.
            JToken jt = JToken.Parse(text);
            return (T)this.ParseByExporter(jt, typeof(T));

        }

        /// <summary>
        /// 格式化为字符串
        /// </summary>
        public String Stringify(System.Object o)
        {
            // ToString(Formatting.Indented)比较占内存
            return JsonConvert.SerializeObject(ToJTokenByImporter(o));
        }


        /// <summary>
        /// 从指定的类中拷贝指定的字段到Json对象中
        /// </summary>
        public void FetchJsonProperties(JToken target, System.Object fromObject, params String[] propertyNames)
        {
            Type fromType = fromObject.GetType();
            foreach (String name in propertyNames)
            {
                // Fields are tried before properties, both public and non-public instance members,
                // so a field hides a same-named property; the name is used verbatim as the JSON
                // key.
                FieldInfo field = fromType.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (field == null)
                {
                    PropertyInfo property = fromType.GetProperty(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    if (property == null)
                    {
                        // A name matching neither a field nor a property aborts the copy midway;
                        // keys already written stay in target.
                        throw new Exception("获取PropertyInfo[" + name + "]失败");
                    }

                    // Each value goes through ToJTokenByImporter, so a member whose type has no
                    // importer throws, and nested registered classes are copied recursively.
                    target[name] = this.ToJTokenByImporter(property.GetValue(fromObject));
                }
                else
                {
                    target[name] = this.ToJTokenByImporter(field.GetValue(fromObject));
                }
            }
        }

        /// <summary>
        /// 根据注入的转换器转换obj到JToken
        /// </summary>
        public JToken ToJTokenByImporter(System.Object o)
        {
            if (o == null)
                return null;
            Type t = o.GetType();
            Func<System.Object, JToken> importer = null;
            importerDict.TryGetValue(t, out importer);
            if (importer == null)
            {
                // Fallback only for rank-1 arrays without their own entry: int[] uses the int
                // importer per element, int[,] throws, and int[][] throws because its element type
                // int[] has no entry, while double[][] has its own.
                if (IsArray(t) && t.GetArrayRank() == 1)
                {
                    // t是一维数组，并且dict里没有对应的转换函数时，按元素类型逐个转换
                    Type eleType = t.GetElementType();
                    importerDict.TryGetValue(eleType, out importer);
                    if (importer == null)
                        throw new Exception("缺少Type<" + eleType.Name + ">的Importer");
                    JArray jarr = new JArray();
                    Array arr = (Array)o;
                    for (int i = 0; i < arr.Length; i++)
                        jarr.Add(arr.GetValue(i) == null ? null : importer(arr.GetValue(i)));
                    return jarr;
                }
                else
                {
                    throw new Exception("缺少Type<" + t.Name + ">的Importer");
                }
            }
            return importer(o);
        }

        /// <summary>
        /// 根据注入的转换器转JToken到指定类型的对象
        /// </summary>
        public T ParseByExporter<T>(JToken jt)
        {
            return (T)this.ParseByExporter(jt, typeof(T));
        }

        /// <summary>
        /// 根据注入的转换器转JToken到指定类型的对象
        /// </summary>
        public System.Object ParseByExporter(JToken jt, Type type)
        {
            // jt itself is null when FetchFieldValues asks for a name the JSON lacks; that reads
            // as null too.
            if (jt == null || jt.Type == JTokenType.Null)
                return null;
            Func<JToken, System.Object> exporter = null;
            exporterDict.TryGetValue(type, out exporter);
            if (exporter == null)
            {
                if (IsArray(type) && type.GetArrayRank() == 1)
                {
                    // type是一维数组，并且dict里没有对应的转换函数时，按元素类型逐个转换
                    Type eleType = type.GetElementType();
                    exporterDict.TryGetValue(eleType, out exporter);
                    if (exporter == null)
                        throw new Exception("缺少Type<" + eleType.Name + ">的Exporter");
                    JArray jarr = (JArray)jt;
                    Array arr = Array.CreateInstance(eleType, jarr.Count);
                    // The new array has the JSON array's length; each element is converted by the
                    // element-type exporter, and JSON nulls go straight to SetValue.
                    for (int i = 0; i < arr.Length; i++)
                        arr.SetValue(jarr[i].Type == JTokenType.Null ? null : exporter(jarr[i]), i);
                    return arr;
                }
                else
                {
                    throw new Exception("缺少Type<" + type.Name + ">的Exporter");
                }
            }
            return exporter(jt);
        }

        /// <summary>
        /// 从Json对象中拷贝指定的字段到指定的对象中
        /// </summary>
        public void FetchFieldValues(System.Object target, JToken fromJson, params String[] fieldNames)
        {

            // Mirror of FetchJsonProperties: the same field-then-property lookup over public and
            // non-public instance members, with each value converted to the member's declared
            // type.
            Type targetType = target.GetType();
            foreach (String name in fieldNames)
            {
                FieldInfo field = targetType.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (field == null)
                {
                    PropertyInfo property = targetType.GetProperty(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    if (property == null)
                    {
                        throw new Exception("获取PropertyInfo[" + name + "]失败");
                    }
                    property.SetValue(target, this.ParseByExporter(fromJson[name], property.PropertyType));
                }
                else
                {
                    field.SetValue(target, this.ParseByExporter(fromJson[name], field.FieldType));
                }
            }
        }

        /// <summary>
        /// Every CLR array type, one- or multi-dimensional, has System.Array as its base type;
        /// callers check the rank separately.
        /// </summary>
        public bool IsArray(Type type)
        {
            return type.BaseType == typeof(Array);
        }
    }
}
