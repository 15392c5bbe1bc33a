// Stand-in for the game engine (UnityEngine): its object model. Objects that test false once destroyed,
// game objects with components and a transform hierarchy, Instantiate copying a whole hierarchy, and
// Destroy done at the frame's end. Written from what the mods and the stand-in games call; not the engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Object
    {
        /// <summary>Every object not yet destroyed: scene objects, prefabs and assets.</summary>
        internal static readonly List<Object> Live = new List<Object>();
        /// <summary>Types with only the IntPtr constructor that may be added as components.</summary>
        internal static readonly HashSet<Type> Injected = new HashSet<Type>();
        private static readonly List<Object> destroyQueue = new List<Object>();
        private static readonly Dictionary<Type, FieldInfo[]> copiedFields = new Dictionary<Type, FieldInfo[]>();
        private string objectName = "";
        internal bool destroyed;

        public Object() => Live.Add(this);

        public virtual string name { get => objectName; set => objectName = value; }

        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;

        public static bool operator ==(Object a, Object b) => a ? (object)a == b : !b;

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent = null) where T : Object
        {
            T copy = Instantiate(original, parent, false);
            Transform t = copy is GameObject g ? g.transform : ((Component)(Object)copy).transform;
            t.position = position;
            t.rotation = rotation;
            return copy;
        }

        /// <summary>
        /// Copies the original's whole game object: every child, every component with its own data, and
        /// references inside the hierarchy pointing into the copy. Awake runs when the copy is active.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            // An original that is neither a game object nor a component, such as an asset, fails
            // this cast with an InvalidCastException; Unity can copy any object.
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject copy = CopyTree(source, map);
            copy.name = source.name + "(Clone)";
            foreach (KeyValuePair<object, object> pair in map.ToList())
            {
                if (pair.Key is Component c && !(c is Transform))
                {
                    CopyFields(c, pair.Value, map);
                }
            }
            copy.transform.SetParent(parent, instantiateInWorldSpace);
            // Only Awake is sent; Unity also calls OnEnable on each active, enabled behaviour
            // right after its Awake.
            copy.AwakeTree();
            return (T)map[original];
        }

        private static GameObject CopyTree(GameObject source, Dictionary<object, object> map)
        {
            var copy = new GameObject(source.name) { activeSelfValue = source.activeSelf };
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (Component component in source.components.Skip(1))
            {
                map[component] = copy.Attach(GameObject.Create(component.GetType()));
            }
            foreach (Transform child in source.transform.children)
            {
                CopyTree(child.gameObject, map).transform.SetParent(copy.transform, false);
            }
            return copy;
        }

        /// <summary>
        /// Engine components copy all their data; other classes copy what the engine would save: public
        /// fields that are not read-only.
        /// </summary>
        private static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            Type type = from.GetType();
            if (!copiedFields.TryGetValue(type, out FieldInfo[] fields))
            {
                var list = new List<FieldInfo>();
                for (Type t = type; t != null && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
                {
                    // Unity also copies private fields marked SerializeField, and it skips public
                    // fields marked NonSerialized or of types it can't serialize; here any public
                    // non-readonly field is copied whatever its type or attributes, and no private
                    // field of a class outside this assembly is.
                    list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(f => t.Assembly == typeof(Object).Assembly
                                    || (f.IsPublic && !f.IsInitOnly)));
                }
                copiedFields[type] = fields = list.ToArray();
            }
            foreach (FieldInfo field in fields)
            {
                field.SetValue(to, CopyValue(field.GetValue(from), map));
            }
        }

        private static object CopyValue(object value, Dictionary<object, object> map)
        {
            if (value == null || value is string || value is Delegate || value is Type || value.GetType().IsValueType)
            {
                return value;
            }
            if (map.TryGetValue(value, out object done) || value is Object)
            {
                return done ?? value;
            }
            Type type = value.GetType();
            if (value is Array array)
            {
                Array copy = Array.CreateInstance(type.GetElementType(), array.Length);
                map[value] = copy;
                for (int i = 0; i < array.Length; i++)
                {
                    copy.SetValue(CopyValue(array.GetValue(i), map), i);
                }
                return copy;
            }
            object result = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null
                ? Activator.CreateInstance(type, true)
                : RuntimeHelpers.GetUninitializedObject(type);
            map[value] = result;
            if (value is IList list && type.IsGenericType)
            {
                foreach (object item in list)
                {
                    ((IList)result).Add(CopyValue(item, map));
                }
                return result;
            }
            CopyFields(value, result, map);
            return result;
        }

        /// <summary>Destroyed at the end of the current frame.</summary>
        public static void Destroy(Object obj)
        {
            if (obj)
            {
                destroyQueue.Add(obj);
            }
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!obj)
            {
                return;
            }
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToList())
                {
                    DestroyImmediate(child.gameObject);
                }
                foreach (Component component in go.components.Skip(1).Reverse().ToList())
                {
                    DestroyImmediate(component);
                }
                go.transform.SetParent(null, false);
                go.transform.Forget();
            }
            else if (obj is Component component)
            {
                if (component is Transform)
                {
                    // Unity logs an error when asked to destroy a Transform; here the call
                    // silently does nothing.
                    return;
                }
                component.gameObject.components.Remove(component);
                if (component is MonoBehaviour behaviour && MonoBehaviour.Awoken.Remove(behaviour))
                {
                    // Only OnDestroy is sent; Unity first calls OnDisable on a behaviour that was
                    // enabled and active.
                    MonoBehaviour.Send(behaviour, "OnDestroy");
                }
            }
            obj.Forget();
        }

        internal void Forget()
        {
            destroyed = true;
            Live.Remove(this);
        }

        internal static void FlushDestroyed()
        {
            while (destroyQueue.Count > 0)
            {
                Object next = destroyQueue[0];
                destroyQueue.RemoveAt(0);
                DestroyImmediate(next);
            }
        }

        /// <summary>Live components of the type on active game objects, and other live objects of the type.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            Live.OfType<T>().Where(o => !(o is Component c) || c.gameObject.activeInHierarchy).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfValue = true;

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
        }

        public Transform transform => (Transform)components[0];

        public bool activeSelf => activeSelfValue;

        public bool activeInHierarchy => activeSelfValue && (!transform.parent || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            activeSelfValue = value;
            AwakeTree();
        }

        internal Component Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        /// <summary>
        /// A class with only the IntPtr constructor must have been registered with the class injector.
        /// </summary>
        internal static Component Create(Type type)
        {
            if (type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null)
            {
                return (Component)Activator.CreateInstance(type, true);
            }
            if (!Injected.Contains(type))
            {
                throw new NotSupportedException($"{type.FullName} is not registered with the class injector and can't be added");
            }
            return (Component)Activator.CreateInstance(type, IntPtr.Zero);
        }

        public Component AddComponent(Type componentType)
        {
            Component component = Attach(Create(componentType));
            AwakeTree();
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Awake on each behaviour of an active object in this hierarchy that has not had it.</summary>
        internal void AwakeTree()
        {
            if (!activeInHierarchy)
            {
                return;
            }
            foreach (MonoBehaviour behaviour in GetComponentsInChildren<MonoBehaviour>().Where(b => !MonoBehaviour.Awoken.Contains(b)))
            {
                MonoBehaviour.Awoken.Add(behaviour);
                MonoBehaviour.Send(behaviour, "Awake");
            }
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            Tree().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }

        private IEnumerable<GameObject> Tree() =>
            new[] { this }.Concat(transform.children.ToList().SelectMany(c => c.gameObject.Tree()));
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);

        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public enum Space
    {
        World,
        Self,
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;

        public Vector3 localPosition { get; set; }

        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => parentTransform;

        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            // Only world position and rotation are kept; localScale is left unchanged, while Unity
            // also adjusts it to keep the world scale as close as it can.
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
            }
        }

        public Vector3 position
        {
            get => parentTransform ? parentTransform.TransformPoint(localPosition) : localPosition;
            set => localPosition = parentTransform ? parentTransform.InverseTransformPoint(value) : value;
        }

        public Quaternion rotation
        {
            get => parentTransform ? parentTransform.rotation * localRotation : localRotation;
            set => localRotation = parentTransform ? Quaternion.Inverse(parentTransform.rotation) * value : value;
        }

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 right => rotation * Vector3.right;

        public Matrix4x4 localToWorldMatrix =>
            (parentTransform ? parentTransform.localToWorldMatrix : Matrix4x4.identity) * Matrix4x4.TRS(localPosition, localRotation, localScale);

        public Matrix4x4 worldToLocalMatrix =>
            Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(1f / localScale.x, 1f / localScale.y, 1f / localScale.z))
            * Matrix4x4.TRS(Vector3.zero, Quaternion.Inverse(localRotation), Vector3.one)
            * Matrix4x4.TRS(-localPosition, Quaternion.identity, Vector3.one)
            * (parentTransform ? parentTransform.worldToLocalMatrix : Matrix4x4.identity);

        public Vector3 TransformPoint(Vector3 point) => localToWorldMatrix.MultiplyPoint3x4(point);

        public Vector3 InverseTransformPoint(Vector3 point) => worldToLocalMatrix.MultiplyPoint3x4(point);

        /// <summary>A direct child by name, or a path of names separated by '/'.</summary>
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.children.FirstOrDefault(c => c.name == part);
                if (!current)
                {
                    return null;
                }
            }
            return current;
        }

        /// <summary>True for the transform itself and for anything below the given parent.</summary>
        public bool IsChildOf(Transform ancestor)
        {
            for (Transform t = this; t; t = t.parentTransform)
            {
                if (t == ancestor)
                {
                    return true;
                }
            }
            return false;
        }

        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo = Space.Self)
        {
            Quaternion turn = Quaternion.Euler(xAngle, yAngle, zAngle);
            if (relativeTo == Space.Self)
            {
                localRotation *= turn;
            }
            else
            {
                rotation = turn * rotation;
            }
        }
    }
}
