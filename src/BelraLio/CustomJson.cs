/*
 * Converts objects to and from JSON through Newtonsoft JTokens using two per-type tables:
 * importers turn a value into a JToken, exporters build a value from one. Simple types are
 * preregistered, and classes are added with InitJsonClass, either with custom functions or with a
 * constructor and a list of member names that FetchJsonProperties and FetchFieldValues walk
 * recursively. Lookups use the exact type; one-dimensional arrays without their own entry are
 * converted item by item, and any other unregistered type throws.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BelraLio
{
    public class CustomJson
    {
        /// <summary>
        /// Importers serve Stringify and are looked up by runtime type; exporters serve Parse and
        /// are looked up by the requested or declared type.
        /// </summary>
        public Dictionary<Type, Func<object, JToken>> importerDict = new Dictionary<Type, Func<object, JToken>>();

        public Dictionary<Type, Func<JToken, object>> exporterDict = new Dictionary<Type, Func<JToken, object>>();
        
        public CustomJson()
        {
            // The built-in entries cover short, int, long, float, double, bool, bool? and
            // double[][]; double[][] needs its own entry because the array fallback handles only
            // one level whose element type is registered.
            importerDict.Add(typeof(short), o => JToken.FromObject(o));
            importerDict.Add(typeof(int), o => JToken.FromObject(o));
            importerDict.Add(typeof(long), o => JToken.FromObject(o));
            importerDict.Add(typeof(float), o => JToken.FromObject(o));
            importerDict.Add(typeof(double), o => JToken.FromObject(o));
            importerDict.Add(typeof(bool), o => JToken.FromObject(o));
            importerDict.Add(typeof(double[][]), o => JArray.FromObject(o));
            importerDict.Add(typeof(bool?), o => JToken.FromObject(o));
            
            exporterDict.Add(typeof(short), jt => jt.ToObject<short>());
            exporterDict.Add(typeof(int), jt => jt.ToObject<int>());
            exporterDict.Add(typeof(long), jt => jt.ToObject<long>());
            exporterDict.Add(typeof(float), jt => jt.ToObject<float>());
            exporterDict.Add(typeof(double), jt => jt.ToObject<double>());
            exporterDict.Add(typeof(bool), jt => jt.ToObject<bool>());
            exporterDict.Add(typeof(double[][]), jt => ((JArray)jt).ToObject<double[][]>());
            exporterDict.Add(typeof(bool?), jt => jt.ToObject<bool?>());
        }


        /// <summary>
        /// Registering the same type twice throws, since Dictionary.Add rejects duplicate keys.
        /// </summary>
        public void InitJsonClass<T>(Func<object, JToken> importer, Func<JToken, object> exporter)
        {
            var type = typeof(T);
            importerDict.Add(type, importer);
            exporterDict.Add(type, exporter);
        }
        
        /// <summary>
        /// Registers a type by member names: parsing calls ctor and fills the listed members from
        /// same-named JSON keys, and stringifying writes those members into a new JObject,
        /// recursing through the tables for each member.
        /// </summary>
        public void InitJsonClass<T>(Func<object> ctor, params string[] props)
        {
            var type = typeof(T);
            exporterDict.Add(type, jt =>
            {
                var o = ctor();
                FetchFieldValues(o, jt, props);
                return o;
            });
            importerDict.Add(type, o =>
            {
                var jo = new JObject();
                FetchJsonProperties(jo, o, props);
                return jo;
            });
        }
        
        /// <summary>
        /// JSON null yields null before any exporter runs.
        /// </summary>
        public T Parse<T>(string text)
        {
            var jt = JToken.Parse(text);
            return (T) ParseByExporter(jt, typeof(T));
        }

        public string Stringify(object o)
        {
            return JsonConvert.SerializeObject(ToJTokenByImporter(o));
        }
        
        /// <summary>
        /// Each name is looked up as an instance field, public or not, then as a property; a name
        /// matching neither throws. Values are converted by their runtime type.
        /// </summary>
        public void FetchJsonProperties(JToken target, object fromObject, params string[] propertyNames)
        {
            var type = fromObject.GetType();
            foreach (var propertyName in propertyNames)
            {
                var fieldInfo = type.GetField(propertyName,
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (fieldInfo == null)
                {
                    var propertyInfo = type.GetProperty(propertyName,
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (propertyInfo == null)
                    {
                        throw new Exception("获取PropertyInfo[" + propertyName  + "]失败");
                    }
                    
                    target[propertyName] = ToJTokenByImporter(propertyInfo.GetValue(fromObject));
                    continue;
                }
                
                target[propertyName] = ToJTokenByImporter(fieldInfo.GetValue(fromObject));
            }
        }

        /// <summary>
        /// Without an entry for the runtime type, a one-dimensional array is converted item by item
        /// with its element type's importer, e.g. int[]{1,2} gives [1,2], with null items kept as
        /// null; anything else throws naming the missing type.
        /// </summary>
        public JToken ToJTokenByImporter(object o)
        {
            if (o == null)
            {
                return null;
            }
            var type = o.GetType();
            Func<object, JToken> f = null;
            importerDict.TryGetValue(type, out f);
            if (f == null)
            {
                if (IsArray(type) && type.GetArrayRank() == 1)
                {
                    var elementType = type.GetElementType();
                    importerDict.TryGetValue(elementType, out f);
                    if (f == null)
                    {
                        throw new Exception("缺少Type<" + elementType.Name + ">的Importer");
                    }
                    var jArray = new JArray();
                    var array = (Array) o;
                    for (int i = 0; i < array.Length; i++)
                    {
                        var item = array.GetValue(i);
                        jArray.Add(item == null ? null : f(item));
                    }
                    return jArray;
                }
                throw new Exception("缺少Type<" + type.Name + ">的Importer");
            }

            return f(o);
        }
        
        public T ParseByExporter<T>(JToken jt)
        {
            return (T)ParseByExporter(jt, typeof(T));
        }
        
        /// <summary>
        /// Uses the requested type, not the JSON shape. A one-dimensional array type without its
        /// own entry is built from a JArray item by item, and a JSON null item is stored as null in
        /// that slot.
        /// </summary>
        public object ParseByExporter(JToken jt, Type type)
        {
            // A missing key gives a C# null token; it reads as null, like a JSON null.
            if (jt == null || jt.Type == JTokenType.Null)
            {
                return null;
            }
            Func<JToken, object> f = null;
            exporterDict.TryGetValue(type, out f);
            if (f == null)
            {
                if (IsArray(type) && type.GetArrayRank() == 1)
                {
                    var elementType = type.GetElementType();
                    exporterDict.TryGetValue(elementType, out f);
                    if (f == null)
                    {
                        throw new Exception("缺少Type<" + elementType.Name + ">的Exporter");
                    }
                    var jArray = (JArray)jt;
                    var array = Array.CreateInstance(elementType, jArray.Count);
                    for (int i = 0; i < array.Length; i++)
                    {
                        array.SetValue(jArray[i].Type == JTokenType.Null ? null : f(jArray[i]), i);
                    }
                    return array;
                }
                throw new Exception("缺少Type<" + type.Name + ">的Exporter");
            }

            return f(jt);
        }
        
        /// <summary>
        /// Mirror of FetchJsonProperties: fields first, then properties, else throws. Each value is
        /// parsed with the member's declared type, and a key missing from the JSON yields null
        /// through ParseByExporter.
        /// </summary>
        public void FetchFieldValues(object target, JToken fromJson, params string[] fieldNames)
        {
            var type = target.GetType();

            foreach (var fieldName in fieldNames)
            {
                var fieldInfo = type.GetField(fieldName,
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (fieldInfo == null)
                {
                    var propertyInfo = type.GetProperty(fieldName,
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (propertyInfo == null)
                    {
                        throw new Exception("获取PropertyInfo[" + fieldName  + "]失败");
                    }
                    propertyInfo.SetValue(target, ParseByExporter(fromJson[fieldName], propertyInfo.PropertyType));
                    continue;
                }

                fieldInfo.SetValue(target, ParseByExporter(fromJson[fieldName], fieldInfo.FieldType));
            }
        }
        
        /// <summary>
        /// True for every CLR array type, since arrays derive directly from System.Array; callers
        /// add the rank check to exclude multidimensional ones.
        /// </summary>
        public bool IsArray(Type type)
        {
            return type.BaseType == typeof(Array);
        }
    }
}
