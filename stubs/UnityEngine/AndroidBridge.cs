// Stand-in for Unity's Android bridge (AndroidJavaObject, AndroidJavaClass, AndroidJavaProxy,
// AndroidJavaException). The "Java side" is plain C# classes marked [JavaClass("java.name")], found
// by reflection; members are resolved by name and argument count. Usable from any thread.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    /// <summary>Stand-in only: marks a C# class as the Java class of the given name.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class JavaClassAttribute : Attribute
    {
        public JavaClassAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public sealed class AndroidJavaException : Exception
    {
        public AndroidJavaException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }

    public class AndroidJavaObject : IDisposable
    {
        private readonly Type javaType;
        private readonly object instance;

        /// <summary>Calls the constructor of the Java-side class.</summary>
        public AndroidJavaObject(string className, params object[] args)
        {
            javaType = JavaClasses.Find(className);
            object[] values = JavaClasses.Unwrap(args);
            MethodBase constructor = JavaClasses.Pick(javaType.GetConstructors(), values);
            if (constructor == null)
            {
                throw new AndroidJavaException("java.lang.NoSuchMethodError: no constructor of " + className + " with " + values.Length + " arguments");
            }
            instance = JavaClasses.Invoke(constructor, null, values);
        }

        internal AndroidJavaObject(Type javaType, object instance)
        {
            this.javaType = javaType;
            this.instance = instance;
        }

        internal object Instance
        {
            get { return instance; }
        }

        internal Type JavaType
        {
            get { return javaType; }
        }

        public void Call(string methodName, params object[] args)
        {
            CallMethod(methodName, false, args);
        }

        public T Call<T>(string methodName, params object[] args)
        {
            return JavaClasses.Convert<T>(CallMethod(methodName, false, args));
        }

        public void CallStatic(string methodName, params object[] args)
        {
            CallMethod(methodName, true, args);
        }

        public T CallStatic<T>(string methodName, params object[] args)
        {
            return JavaClasses.Convert<T>(CallMethod(methodName, true, args));
        }

        public T Get<T>(string fieldName)
        {
            return JavaClasses.Convert<T>(GetMember(fieldName, false));
        }

        public T GetStatic<T>(string fieldName)
        {
            return JavaClasses.Convert<T>(GetMember(fieldName, true));
        }

        public void SetStatic<T>(string fieldName, T val)
        {
            object value = JavaClasses.Unwrap(new object[] { val })[0];
            BindingFlags flags = BindingFlags.Public | BindingFlags.Static;
            FieldInfo field = javaType.GetField(fieldName, flags);
            PropertyInfo property = javaType.GetProperty(fieldName, flags);
            if (field != null)
            {
                field.SetValue(null, value);
            }
            else if (property != null)
            {
                property.SetValue(null, value);
            }
            else
            {
                throw new AndroidJavaException("java.lang.NoSuchFieldError: " + javaType.Name + "." + fieldName);
            }
        }

        /// <summary>
        /// Does nothing here, unlike Unity, where Dispose releases the global JNI reference to the
        /// Java object; in this stub the wrapped object stays usable after Dispose.
        /// </summary>
        public void Dispose()
        {
        }

        private object CallMethod(string methodName, bool isStatic, object[] args)
        {
            object[] values = JavaClasses.Unwrap(args);
            BindingFlags flags = BindingFlags.Public | (isStatic ? BindingFlags.Static : BindingFlags.Instance);
            List<MethodBase> named = new List<MethodBase>();
            foreach (MethodInfo method in javaType.GetMethods(flags))
            {
                if (method.Name == methodName)
                {
                    named.Add(method);
                }
            }
            MethodBase chosen = JavaClasses.Pick(named, values);
            if (chosen == null)
            {
                throw new AndroidJavaException("java.lang.NoSuchMethodError: " + javaType.Name + "." + methodName + " with " + values.Length + " arguments");
            }
            return JavaClasses.Invoke(chosen, isStatic ? null : instance, values);
        }

        private object GetMember(string fieldName, bool isStatic)
        {
            BindingFlags flags = BindingFlags.Public | (isStatic ? BindingFlags.Static : BindingFlags.Instance);
            object target = isStatic ? null : instance;
            FieldInfo field = javaType.GetField(fieldName, flags);
            if (field != null)
            {
                return field.GetValue(target);
            }
            PropertyInfo property = javaType.GetProperty(fieldName, flags);
            if (property != null)
            {
                return JavaClasses.Invoke(property.GetMethod, target, Array.Empty<object>());
            }
            throw new AndroidJavaException("java.lang.NoSuchFieldError: " + javaType.Name + "." + fieldName);
        }
    }

    /// <summary>Names a Java-side class, for its static members.</summary>
    public class AndroidJavaClass : AndroidJavaObject
    {
        public AndroidJavaClass(string className) : base(JavaClasses.Find(className), null)
        {
        }
    }

    /// <summary>A C# object the Java side calls back through Invoke, as Java calls an interface.</summary>
    public class AndroidJavaProxy
    {
        internal readonly string javaInterfaceName;

        public AndroidJavaProxy(string javaInterface)
        {
            javaInterfaceName = javaInterface;
        }

        /// <summary>Calls this proxy's C# method of that name (public or not); AndroidJavaObject parameters get their argument wrapped.</summary>
        public virtual object Invoke(string methodName, object[] args)
        {
            args = args ?? Array.Empty<object>();
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            // Matches on name and argument count only, taking the first method found from the most
            // derived class upward and never AndroidJavaProxy's own methods, unlike Unity, which
            // looks the method up by the argument types as well.
            for (Type type = GetType(); type != null && type != typeof(AndroidJavaProxy); type = type.BaseType)
            {
                foreach (MethodInfo method in type.GetMethods(flags))
                {
                    ParameterInfo[] parameters = method.GetParameters();
                    if (method.Name != methodName || parameters.Length != args.Length)
                    {
                        continue;
                    }
                    object[] values = new object[args.Length];
                    for (int i = 0; i < args.Length; i++)
                    {
                        bool wrap = parameters[i].ParameterType == typeof(AndroidJavaObject) && args[i] != null && !(args[i] is AndroidJavaObject);
                        values[i] = wrap ? new AndroidJavaObject(args[i].GetType(), args[i]) : args[i];
                    }
                    try
                    {
                        return method.Invoke(this, values);
                    }
                    catch (TargetInvocationException e)
                    {
                        // The method's own exception is rethrown as it is, unlike Unity, where
                        // Invoke wraps it in a TargetInvocationException that names the method.
                        ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                        throw;
                    }
                }
            }
            throw new AndroidJavaException("No such proxy method: " + GetType().Name + "." + methodName + " with " + args.Length + " arguments");
        }
    }

    /// <summary>Finds the [JavaClass] types and passes values across the bridge.</summary>
    internal static class JavaClasses
    {
        private static readonly Dictionary<string, Type> found = new Dictionary<string, Type>();

        internal static Type Find(string className)
        {
            lock (found)
            {
                if (!found.ContainsKey(className))
                {
                    Scan();
                }
                if (found.TryGetValue(className, out Type type))
                {
                    return type;
                }
            }
            throw new AndroidJavaException("java.lang.ClassNotFoundException: " + className);
        }

        /// <summary>Looks at this assembly and those that reference it.</summary>
        private static void Scan()
        {
            Assembly stubs = typeof(JavaClassAttribute).Assembly;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly != stubs && !References(assembly, stubs))
                {
                    continue;
                }
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types;
                }
                foreach (Type type in types)
                {
                    JavaClassAttribute mark = type?.GetCustomAttribute<JavaClassAttribute>(false);
                    if (mark != null)
                    {
                        found[mark.Name] = type;
                    }
                }
            }
        }

        private static bool References(Assembly assembly, Assembly target)
        {
            foreach (AssemblyName name in assembly.GetReferencedAssemblies())
            {
                if (name.Name == target.GetName().Name)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>An AndroidJavaClass becomes its System.Type, an AndroidJavaObject the object it wraps.</summary>
        internal static object[] Unwrap(object[] args)
        {
            args = args ?? Array.Empty<object>();
            object[] values = new object[args.Length];
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] is AndroidJavaClass javaClass)
                {
                    values[i] = javaClass.JavaType;
                }
                else if (args[i] is AndroidJavaObject javaObject)
                {
                    values[i] = javaObject.Instance;
                }
                else
                {
                    values[i] = args[i];
                }
            }
            return values;
        }

        /// <summary>The first member with as many parameters as arguments, preferring one whose types fit.</summary>
        internal static MethodBase Pick(IEnumerable<MethodBase> candidates, object[] args)
        {
            // Takes the first member with the right argument count even when no argument types
            // fit, unlike Unity, which looks a method or constructor up by a JNI signature built
            // from the argument types (and T for Call<T>) and throws when none matches.
            MethodBase first = null;
            foreach (MethodBase candidate in candidates)
            {
                ParameterInfo[] parameters = candidate.GetParameters();
                if (parameters.Length != args.Length)
                {
                    continue;
                }
                first = first ?? candidate;
                bool fits = true;
                for (int i = 0; i < args.Length; i++)
                {
                    Type type = parameters[i].ParameterType;
                    fits &= args[i] == null ? !type.IsValueType : type.IsInstanceOfType(args[i]);
                }
                if (fits)
                {
                    return candidate;
                }
            }
            return first;
        }

        /// <summary>An exception thrown on the Java side arrives as an AndroidJavaException.</summary>
        internal static object Invoke(MethodBase member, object target, object[] args)
        {
            try
            {
                return member is ConstructorInfo constructor ? constructor.Invoke(args) : member.Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                Exception cause = e.InnerException;
                throw new AndroidJavaException(cause.GetType().FullName + ": " + cause.Message, cause);
            }
        }

        internal static T Convert<T>(object value)
        {
            if (typeof(T) == typeof(AndroidJavaObject))
            {
                if (value == null || value is AndroidJavaObject)
                {
                    return (T)value;
                }
                return (T)(object)new AndroidJavaObject(value.GetType(), value);
            }
            if (value == null)
            {
                return default(T);
            }
            if (value is T typed)
            {
                return typed;
            }
            // Converts a result of another type to T, such as an int result read as long or
            // string, where Unity's Call<T> puts T in the JNI signature, so T must match the Java
            // return type.
            return (T)System.Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }
}
