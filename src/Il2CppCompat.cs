using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace SyroNor;

/// <summary>
/// Reaches members of game objects by name, public or not, so that the mod keeps working when a
/// member is renamed or hidden: a missing member is a false or a null, never an exception.
/// Callers name it Compat.
/// </summary>
public static class Il2CppCompat
{
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy;

    /// <summary>Reads a field or property; false when it is absent, unreadable or not a T.</summary>
    public static bool TryGet<T>(object o, string member, out T value)
    {
        value = default;
        if (o == null) return false;
        try
        {
            for (var t = o.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(member, Any);
                if (f != null) return Take(f.GetValue(o), out value);
                var p = t.GetProperty(member, Any);
                if (p != null && p.GetIndexParameters().Length == 0 && p.CanRead) return Take(p.GetValue(o), out value);
            }
        }
        catch { }
        return false;
    }

    static bool Take<T>(object raw, out T value)
    {
        if (raw is T t) { value = t; return true; }
        value = default;
        // A null reference is a valid T for reference types.
        return raw == null && !typeof(T).IsValueType;
    }

    public static T Get<T>(object o, string member) => TryGet(o, member, out T v) ? v : default;

    /// <summary>Writes a field or property; does nothing when there is none.</summary>
    public static void Set(object o, string member, object value)
    {
        if (o == null) return;
        for (var t = o.GetType(); t != null; t = t.BaseType)
        {
            var f = t.GetField(member, Any);
            if (f != null) { f.SetValue(o, value); return; }
            var p = t.GetProperty(member, Any);
            if (p != null && p.CanWrite) { p.SetValue(o, value); return; }
        }
    }

    /// <summary>Calls a method without arguments; anything missing or thrown is swallowed.</summary>
    public static void Call(object o, string method)
    {
        if (o == null) return;
        try { o.GetType().GetMethod(method, Any, null, Type.EmptyTypes, null)?.Invoke(o, null); }
        catch { }
    }

    public static T As<T>(object o) where T : class => o as T;

    public static UnityEngine.Events.UnityAction ToUnityAction(Action a) => a == null ? null : new UnityEngine.Events.UnityAction(a);

    public static void AddToList(object list, object item)
    {
        if (list is IList l) { l.Add(item); return; }
        list?.GetType().GetMethod("Add", Any)?.Invoke(list, new[] { item });
    }

    public static IEnumerable<object> Items(object list)
    {
        if (list is IEnumerable e)
            foreach (var o in e) yield return o;
    }
}
