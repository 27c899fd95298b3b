// Stand-in for the Unity engine's object model (not Unity itself): UnityEngine.Object, with the
// engine's "destroyed objects equal null" rule, Destroy, Instantiate (a clone of the serialized
// fields, references inside the clone pointed at the clone) and the Find calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsInactive { Exclude, Include }

    public struct EntityId
    {
        readonly int value;
        internal EntityId(int v) { value = v; }
        public override string ToString() => value.ToString();
    }

    public class Object
    {
        static int lastId;
        internal readonly int instanceId = ++lastId;
        internal bool destroyed;
        string objName;
        public string name
        {
            get => this is Component c ? c.owner?.objName : objName;
            set { if (this is Component c) c.owner.objName = value; else objName = value; }
        }

        public EntityId GetEntityId() => new EntityId(instanceId);
        /// <summary>
        /// Only the type's short name is written here. Unity's ToString gives the full type name,
        /// as in "Cube (UnityEngine.GameObject)".
        /// </summary>
        public override string ToString() => (name ?? "") + " (" + GetType().Name + ")";
        public override int GetHashCode() => instanceId;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object x, Object y)
        {
            bool xn = IsNull(x), yn = IsNull(y);
            return xn || yn ? xn && yn : ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            UnityHost.ScheduleDestroy(obj, t);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // The root of any given object is moved without a word here. Unity logs a warning when
            // the target is not a root GameObject or a component on one.
            if (go != null) go.transform.root.gameObject.ownScene = UnityHost.DontDestroyScene;
        }

        public static T FindObjectOfType<T>() where T : Object => UnityHost.All<T>(false).FirstOrDefault();
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
            => UnityHost.All<T>(findObjectsInactive == FindObjectsInactive.Include).ToArray();

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => Instantiate(original, position, rotation, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            // Only GameObjects and components can be cloned here, so any other Object, such as a
            // ScriptableObject, throws. Unity's Instantiate copies those too.
            if (source == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject clone = CloneHierarchy(source, map);
            clone.name = source.name + "(Clone)";
            foreach (var pair in map.ToList())
                if (pair.Key is Component oc && !(oc is Transform))
                    CopySerializedFields(oc, pair.Value, map);
            if (parent != null) clone.transform.SetParent(parent, false);
            clone.transform.SetPositionAndRotation(position, rotation);
            UnityHost.Awaken(clone);
            return (T)map[original];
        }

        static GameObject CloneHierarchy(GameObject source, Dictionary<object, object> map)
        {
            var go = new GameObject(source.name, source.activeSelf) { layer = source.layer, tag = source.tag };
            map[source] = go;
            map[source.transform] = go.transform;
            go.transform.localPosition = source.transform.localPosition;
            go.transform.localRotation = source.transform.localRotation;
            go.transform.localScale = source.transform.localScale;
            foreach (Component c in source.components)
            {
                if (c is Transform) continue;
                Component copy = go.AttachNew(c.GetType());
                UnityHost.Added(copy, false);
                if (c is Behaviour b) ((Behaviour)copy).enabledFlag = b.enabledFlag;
                map[c] = copy;
            }
            foreach (Transform child in source.transform.children)
                CloneHierarchy(child.gameObject, map).transform.SetParent(go.transform, false);
            return go;
        }

        internal static bool IsSerialized(FieldInfo f)
            => !f.IsStatic && !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute)) && !typeof(Delegate).IsAssignableFrom(f.FieldType)
               && (f.IsPublic || f.IsDefined(typeof(SerializeField), true));

        internal static IEnumerable<FieldInfo> AllFields(Type t)
        {
            for (; t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    yield return f;
        }

        static void CopySerializedFields(object from, object to, Dictionary<object, object> map)
        {
            // Every instance field of an event is copied, so listeners added with AddListener on
            // the original also run on the clone. In Unity only persistent listeners survive
            // Instantiate.
            foreach (var f in AllFields(from.GetType()))
                if (IsSerialized(f) || (from is UnityEngine.Events.UnityEventBase && !f.IsStatic))
                    f.SetValue(to, CloneValue(f.GetValue(from), map));
        }

        static object CloneValue(object v, Dictionary<object, object> map)
        {
            if (v == null || v is string || v.GetType().IsPrimitive || v.GetType().IsEnum) return v;
            if (v is Object) return map.TryGetValue(v, out var m) ? m : v;
            if (v is Array arr)
            {
                var copy = Array.CreateInstance(arr.GetType().GetElementType(), arr.Length);
                for (int i = 0; i < arr.Length; i++) copy.SetValue(CloneValue(arr.GetValue(i), map), i);
                return copy;
            }
            Type t = v.GetType();
            if (v is IList list && t.IsGenericType)
            {
                var copy = (IList)Activator.CreateInstance(t);
                foreach (var item in list) copy.Add(CloneValue(item, map));
                return copy;
            }
            // A struct is returned as it stands, so engine objects referenced inside a
            // serializable struct still point at the original hierarchy. Unity remaps those
            // references like any other serialized reference.
            if (t.IsValueType || !(t.IsDefined(typeof(SerializableAttribute), false) || v is UnityEngine.Events.UnityEventBase)) return v;
            object clone = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t);
            foreach (var f in AllFields(t))
                if (!f.IsStatic) f.SetValue(clone, IsSerialized(f) || v is UnityEngine.Events.UnityEventBase ? CloneValue(f.GetValue(v), map) : f.GetValue(v));
            return clone;
        }
    }
}
