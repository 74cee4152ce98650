// Stand-in for UnityEngine (engine): ScriptableObject and Resources.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var so = (T)Activator.CreateInstance(typeof(T), true);
            foreach (var message in new[] { "Awake", "OnEnable" })
                typeof(T).GetMethod(message, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(so, null);
            return so;
        }
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> _builtin = new Dictionary<string, Object>();

        // The engine's built-in assets: one object of the asked type per path, made on first use.
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            string key = typeof(T).FullName + ":" + path;
            // Unknown paths still yield a new empty object here; Unity returns null for them.
            if (_builtin.TryGetValue(key, out var found) && found) return (T)found;
            var created = (T)Activator.CreateInstance(typeof(T), true);
            created.name = System.IO.Path.GetFileNameWithoutExtension(path);
            _builtin[key] = created;
            return created;
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var list = new List<T>();
            foreach (var o in Object.AllObjects())
                if (o is T t) list.Add(t);
            return list.ToArray();
        }
    }
}
