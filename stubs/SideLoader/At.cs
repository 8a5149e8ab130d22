// Replacement for SideLoader's At: reflection on fields, properties and methods, private ones included.
using System;
using System.Reflection;

namespace SideLoader
{
    /// <summary>
    /// Finds members by name through reflection, public or not, instance or static, walking from
    /// the runtime type down through its bases so that a nearer type's member wins and a field wins
    /// over a property of the same name. Reads return null when no member is found. Writes convert
    /// the value first: enums from strings or numbers, and IConvertible values through ChangeType.
    /// Invoke calls the first method whose name, argument count and argument types fit, and throws
    /// MissingMethodException when none does.
    /// </summary>
    public static class At
    {
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        // Finds a field or property by name on the type or any of its bases.
        private static MemberInfo Find(Type type, string name)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                FieldInfo field = t.GetField(name, Flags | BindingFlags.DeclaredOnly);
                if (field != null) return field;
                PropertyInfo property = t.GetProperty(name, Flags | BindingFlags.DeclaredOnly);
                if (property != null) return property;
            }
            return null;
        }

        public static bool HasMember(object instance, string name)
        {
            return instance != null && Find(instance.GetType(), name) != null;
        }

        // Reads a member of the instance's runtime type; null when it has none of that name.
        public static object GetField(object instance, string fieldName)
        {
            if (instance == null) return null;
            MemberInfo member = Find(instance.GetType(), fieldName);
            if (member is FieldInfo f) return f.GetValue(instance);
            if (member is PropertyInfo p && p.CanRead) return p.GetValue(instance);
            return null;
        }

        public static object GetField<T>(T instance, string fieldName)
        {
            if (instance == null) return null;
            MemberInfo member = Find(instance.GetType(), fieldName) ?? Find(typeof(T), fieldName);
            if (member is FieldInfo f) return f.GetValue(instance);
            if (member is PropertyInfo p && p.CanRead) return p.GetValue(instance);
            return null;
        }

        // Writes a member (field, or property with a setter); the value is converted to the member's type.
        public static bool SetField<T>(T instance, string fieldName, object value)
        {
            if (instance == null) return false;
            MemberInfo member = Find(instance.GetType(), fieldName);
            if (member is FieldInfo f) { f.SetValue(instance, Convert(value, f.FieldType)); return true; }
            if (member is PropertyInfo p)
            {
                MethodInfo setter = p.GetSetMethod(true);
                if (setter == null) return false;
                setter.Invoke(instance, new[] { Convert(value, p.PropertyType) });
                return true;
            }
            return false;
        }

        // Sets a member when the instance has one of that name that can hold the value; false otherwise.
        internal static bool TrySet(object instance, string name, object value)
        {
            if (instance == null) return false;
            MemberInfo member = Find(instance.GetType(), name);
            Type type = member is FieldInfo f ? f.FieldType : member is PropertyInfo p && p.GetSetMethod(true) != null ? p.PropertyType : null;
            if (type == null) return false;
            object converted;
            try { converted = Convert(value, type); } catch (Exception) { return false; }
            if (converted == null ? type.IsValueType && Nullable.GetUnderlyingType(type) == null : !type.IsInstanceOfType(converted)) return false;
            return SetField(instance, name, converted);
        }

        public static object Invoke(object instance, string methodName, params object[] args)
        {
            if (instance == null) return null;
            args = args ?? new object[0];
            for (Type t = instance.GetType(); t != null; t = t.BaseType)
                foreach (MethodInfo method in t.GetMethods(Flags | BindingFlags.DeclaredOnly))
                    if (method.Name == methodName && Fits(method.GetParameters(), args))
                        return method.Invoke(method.IsStatic ? null : instance, args);
            throw new MissingMethodException(instance.GetType().Name, methodName);
        }

        public static object Invoke<T>(T instance, string methodName, params object[] args) { return Invoke((object)instance, methodName, args); }

        private static bool Fits(ParameterInfo[] parameters, object[] args)
        {
            if (parameters.Length != args.Length) return false;
            for (int i = 0; i < args.Length; i++)
            {
                Type p = parameters[i].ParameterType;
                if (p.IsByRef) p = p.GetElementType();
                if (args[i] == null ? p.IsValueType && Nullable.GetUnderlyingType(p) == null : !p.IsInstanceOfType(args[i])) return false;
            }
            return true;
        }

        internal static object Convert(object value, Type type)
        {
            if (value == null || type.IsInstanceOfType(value)) return value;
            if (type.IsEnum) return value is string s ? Enum.Parse(type, s) : Enum.ToObject(type, value);
            if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(type)) return System.Convert.ChangeType(value, type);
            return value;
        }
    }
}
