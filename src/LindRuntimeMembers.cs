/*
 * Creates and caches delegates that read a field or property, or call a method taking one string,
 * by name on any object, non-public instance members included. Getters are cached per result type,
 * then per runtime type, then per member name, and calls are cached per type and name. When no
 * usable member is found, null is cached, so later requests return null without searching again.
 * Clear empties the call cache and the getter caches for object, bool and float only.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
namespace IxbeNor
{
    /// <summary>Compiled accessors for private game members.</summary>
    public static class LindRuntimeMembers
    {
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Being generic and static, this class holds a separate dictionary for each result type T.
        /// </summary>
        static class Cache<T> { internal static readonly Dictionary<Type, Dictionary<string, Func<object, T>>> Types = new Dictionary<Type, Dictionary<string, Func<object, T>>>(); }
        static readonly Dictionary<Type, Dictionary<string, Func<object, string, object>>> Calls = new Dictionary<Type, Dictionary<string, Func<object, string, object>>>();

        /// <summary>Compiled field/property getter; invalid members produce null.</summary>
        public static Func<object, T> Getter<T>(Type type, string name)
        {
            Dictionary<string, Func<object, T>> byName;
            if (!Cache<T>.Types.TryGetValue(type, out byName)) { byName = new Dictionary<string, Func<object, T>>(); Cache<T>.Types.Add(type, byName); }
            Func<object, T> value;
            // A null from Build is stored too, so a missing member is looked up only once.
            if (!byName.TryGetValue(name, out value)) { value = Build<T>(type, name); byName.Add(name, value); }
            return value;
        }
        static Func<object, T> Build<T>(Type type, string name)
        {
            Func<object, T> compiled = null;
            var field = type.GetField(name, Flags);
            var property = type.GetProperty(name, Flags);
            var target = Expression.Parameter(typeof(object), "target");
            var cast = Expression.Convert(target, type);
            Expression value = null;
            // A field counts only if its declared type can be assigned to T.
            if (field != null && typeof(T).IsAssignableFrom(field.FieldType)) value = Expression.Convert(Expression.Field(cast, field), typeof(T));
            if (property != null && property.GetIndexParameters().Length == 0 && property.GetGetMethod(true) != null && typeof(T).IsAssignableFrom(property.PropertyType))
            {
                var propertyValue = Expression.Convert(Expression.Property(cast, property), typeof(T));
                // When a field and a property share a name, value-type results use the field;
                // reference results use the field and fall back to the property when the field is
                // null.
                value = value == null ? propertyValue : (typeof(T).IsValueType ? value : Expression.Coalesce(value, propertyValue));
            }
            if (value != null)
            {
                // If compilation throws, a reflection delegate takes over; it reads the field
                // first, then the property, and returns default(T) when the raw value is not a T.
                try { compiled = Expression.Lambda<Func<object, T>>(value, target).Compile(); }
                catch { compiled = o => { object raw = field?.GetValue(o) ?? property?.GetValue(o, null); return raw is T ? (T)raw : default(T); }; }
            }
            return compiled;
        }
        /// <summary>
        /// A null result can mean a null target, a missing member or a member whose value is null.
        /// </summary>
        public static object Read(object target, string name) { return target == null ? null : Getter<object>(target.GetType(), name)?.Invoke(target); }
        public static bool TryRead<T>(object target, string name, out T value)
        {
            value = default(T);
            if (target == null) return false;
            var getter = Getter<T>(target.GetType(), name);
            if (getter == null) return false;
            value = getter(target);
            // True only shows that a getter exists; the value read can still be null or default.
            return true;
        }
        /// <summary>Compiled string-argument method, including private game members.</summary>
        public static object CallString(object target, string name, string argument)
        {
            if (target == null) return null;
            var type = target.GetType();
            Dictionary<string, Func<object, string, object>> byName;
            if (!Calls.TryGetValue(type, out byName)) { byName = new Dictionary<string, Func<object, string, object>>(); Calls.Add(type, byName); }
            Func<object, string, object> call;
            if (!byName.TryGetValue(name, out call)) { call = BuildCall(type, name); byName.Add(name, call); }
            return call == null ? null : call(target, argument);
        }
        static Func<object, string, object> BuildCall(Type type, string name)
        {
            // Only a method whose single parameter is exactly string matches.
            var method = type.GetMethod(name, Flags, null, new[] { typeof(string) }, null);
            // Void methods are rejected, so CallString returns null for them, just as for a
            // missing method.
            if (method == null || method.ReturnType == typeof(void)) return null;
            var target = Expression.Parameter(typeof(object), "target");
            var argument = Expression.Parameter(typeof(string), "argument");
            // The cast to object boxes value-type results, so any non-void return fits the shared
            // delegate type.
            try { return Expression.Lambda<Func<object, string, object>>(Expression.Convert(Expression.Call(Expression.Convert(target, type), method, argument), typeof(object)), target, argument).Compile(); }
            catch { return (o, s) => method.Invoke(o, new object[] { s }); }
        }
        /// <summary>
        /// Caches built for other result types of Getter are kept.
        /// </summary>
        public static void Clear() { Cache<object>.Types.Clear(); Cache<bool>.Types.Clear(); Cache<float>.Types.Clear(); Calls.Clear(); }
    }
}
