// Stand-in for Unity's player loop: object registry, MonoBehaviour messages, coroutines, Instantiate and Destroy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using WKMapLoader;

namespace UnityEngine
{
    /// <summary>
    /// Everything here runs on one thread inside Frame, and each frame follows the fixed order
    /// below.
    /// </summary>
    internal static class Engine
    {
        internal static readonly List<Object> objects = new List<Object>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        internal static IEnumerable<GameObject> WorldRoots() =>
            objects.OfType<GameObject>().Where(g => !g.destroyed && g.transform.parent is null && !g.isAsset);

        internal static void LogException(Exception e)
        {
            if (e is TargetInvocationException t && t.InnerException != null) e = t.InnerException;
            Host.Print("[Error:Unity] " + e);
        }

        internal static void Send(MonoBehaviour b, string message)
        {
            MethodInfo m = Message(b.GetType(), message);
            if (m == null) return;
            try { m.Invoke(b, null); }
            catch (Exception e) { LogException(e); }
        }

        static MethodInfo Message(Type type, string name)
        {
            if (messages.TryGetValue((type, name), out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && found == null; t = t.BaseType)
                found = t.GetMethod(name, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return messages[(type, name)] = found;
        }

        // Awake for a behaviour on an active world object, once.
        internal static void Wake(Component c)
        {
            // Only Awake is sent here. Unity also sends OnEnable right after Awake to an enabled
            // behaviour, but this method sends no OnEnable.
            if (c is not MonoBehaviour b || b.awoken || c.gameObject.IsAsset || !c.gameObject.activeInHierarchy) return;
            b.awoken = true;
            behaviours.Add(b);
            Send(b, "Awake");
        }

        internal static void Wake(GameObject g)
        {
            if (!g.activeInHierarchy || g.IsAsset) return;
            foreach (Component c in g.components.ToArray()) Wake(c);
            foreach (Transform child in g.transform.children.ToArray()) Wake(child.gameObject);
        }

        static bool Running(MonoBehaviour b) => !b.destroyed && b.enabled && b.gameObject.activeInHierarchy;

        static void Phase(string message)
        {
            foreach (MonoBehaviour b in behaviours.ToArray())
                if (b.started && Running(b)) Send(b, message);
        }

        internal static bool Step(Coroutine c)
        {
            try { return c.routine.MoveNext(); }
            catch (Exception e) { LogException(e); return false; }
        }

        internal static void Frame()
        {
            Time.frameCount++;
            Time.time += Time.deltaTime;
            Input.BeginFrame();
            foreach (MonoBehaviour b in behaviours.ToArray())
            {
                if (b.started || !Running(b)) continue;
                b.started = true;
                Send(b, "Start");
            }
            Phase("Update");
            // FixedUpdate runs exactly once per frame here, after Update. Unity runs it on its own
            // fixed timestep before Update, zero or more times per frame.
            Phase("FixedUpdate");
            // Only MoveNext is called and the yielded value is not read, so every yield, a
            // WaitForSeconds included, resumes on the next frame. Unity waits as the yield
            // instruction says. A coroutine whose object is inactive is only skipped here and goes
            // on once the object is active again, whereas Unity stops it when the object is
            // deactivated.
            foreach (Coroutine c in coroutines.ToArray())
            {
                if (c.owner.destroyed) { coroutines.Remove(c); continue; }
                if (c.lastFrame == Time.frameCount || !c.owner.gameObject.activeInHierarchy) continue;
                c.lastFrame = Time.frameCount;
                if (!Step(c)) coroutines.Remove(c);
            }
            try { MapApi.RaiseTick(); }
            catch (Exception e) { LogException(e); }
            Phase("LateUpdate");
            try
            {
                FXManager.OnPreRenderFX?.Invoke(Camera.main);
                if (FXManager.fxMan != null) FXManager.fxMan.FXRender();
            }
            catch (Exception e) { LogException(e); }
            GUI.BeginFrame();
            // OnGUI gets one call per frame here. Unity calls it once per GUI event, so it usually
            // runs at least twice a frame, for layout and for repaint.
            Phase("OnGUI");
            Input.EndFrame();
            FlushDestroys();
        }

        internal static void FlushDestroys()
        {
            while (pendingDestroy.Count > 0)
            {
                Object[] batch = pendingDestroy.ToArray();
                pendingDestroy.Clear();
                foreach (Object o in batch) DestroyNow(o);
            }
            objects.RemoveAll(o => o.destroyed);
            behaviours.RemoveAll(b => b.destroyed);
            coroutines.RemoveAll(c => c.owner.destroyed);
        }

        internal static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            if (o is GameObject g)
            {
                foreach (Component c in g.components.ToArray()) DestroyNow(c);
                foreach (Transform child in g.transform.children.ToArray()) DestroyNow(child.gameObject);
                g.transform.destroyed = true;
                g.transform.parent?.children.Remove(g.transform);
                g.destroyed = true;
                return;
            }
            // Destroying a Transform on its own is silently ignored here. Unity refuses it and
            // logs an error.
            if (o is Transform) return;
            if (o is MonoBehaviour b && b.awoken) Send(b, "OnDestroy");
            o.destroyed = true;
            if (o is Component comp) comp.gameObject.components.Remove(comp);
        }

        // Destroys every object, as when the game quits.
        internal static void Shutdown()
        {
            foreach (GameObject g in WorldRoots().ToArray()) DestroyNow(g);
            FlushDestroys();
            foreach (Object o in objects) o.destroyed = true;
            objects.Clear();
            behaviours.Clear();
            coroutines.Clear();
            pendingDestroy.Clear();
        }

        // Instantiate as Unity's serializer does it: the clone's own objects are remapped, plain
        // serializable classes, arrays and lists are copied, other references are shared.
        internal static GameObject Clone(GameObject original, Transform parent, Vector3 pos, Quaternion rot, bool world)
        {
            Dictionary<object, object> map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            List<(Component src, Component dst)> pairs = new List<(Component, Component)>();
            GameObject root = CloneTree(original, map, pairs);
            root.name = original.name + "(Clone)";
            foreach ((Component src, Component dst) in pairs)
                foreach (FieldInfo f in SerializedFields(src.GetType(), typeof(Component)))
                    f.SetValue(dst, CopyValue(f.GetValue(src), map, 0));
            root.transform.parentTransform = parent;
            parent?.children.Add(root.transform);
            if (world) { root.transform.position = pos; root.transform.rotation = rot; }
            else { root.transform.localPosition = pos; root.transform.localRotation = rot; }
            Wake(root);
            return root;
        }

        static GameObject CloneTree(GameObject src, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            GameObject dst = new GameObject(src.name) { layer = src.layer, activeSelf = src.activeSelf };
            map[src] = dst;
            map[src.transform] = dst.transform;
            dst.transform.localPosition = src.transform.localPosition;
            dst.transform.localRotation = src.transform.localRotation;
            dst.transform.localScale = src.transform.localScale;
            foreach (Component c in src.components)
            {
                if (c is Transform) continue;
                Component d = (Component)Activator.CreateInstance(c.GetType());
                d.gameObject = dst;
                dst.components.Add(d);
                map[c] = d;
                pairs.Add((c, d));
            }
            foreach (Transform child in src.transform.children)
            {
                GameObject cc = CloneTree(child.gameObject, map, pairs);
                cc.transform.parentTransform = dst.transform;
                dst.transform.children.Add(cc.transform);
            }
            return dst;
        }

        static IEnumerable<FieldInfo> SerializedFields(Type type, Type stop)
        {
            for (Type t = type; t != null && t != stop && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (!f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField), false)))
                        yield return f;
        }

        static object CopyValue(object v, Dictionary<object, object> map, int depth)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out object mapped) ? mapped : o;
                // A delegate field that passes SerializedFields comes out null on the clone. Unity
                // does not serialize delegates, so its clone keeps whatever value the component's
                // constructor set.
                case Delegate: return null;
                case string: return v;
                case Array a:
                    Array arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) arr.SetValue(CopyValue(a.GetValue(i), map, depth + 1), i);
                    return arr;
            }
            Type t = v.GetType();
            if (t.IsValueType) return v;
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList list = (IList)Activator.CreateInstance(t);
                foreach (object item in (IList)v) list.Add(CopyValue(item, map, depth + 1));
                return list;
            }
            // Instances of non-serializable classes, and types from the core library such as
            // dictionaries, are shared between clone and original here. Unity does not serialize
            // them, so its clone holds its own constructor value. A null field of a serializable
            // class also stays null through the null case above, where Unity's serializer creates
            // a new instance.
            if ((t.Attributes & TypeAttributes.Serializable) == 0 || t.Assembly == typeof(object).Assembly || depth > 8) return v;
            object copy = Activator.CreateInstance(t, true);
            foreach (FieldInfo f in SerializedFields(t, typeof(object)))
                f.SetValue(copy, CopyValue(f.GetValue(v), map, depth + 1));
            return copy;
        }
    }
}
