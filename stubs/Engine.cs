// Stand-in for the Unity engine's object model (UnityEngine): objects, game objects, components, transforms, Instantiate and the frame loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    public enum Space { World, Self }

    public class Object
    {
        static int nextId;
        readonly int id = ++nextId;
        internal bool destroyed;
        public string name { get; set; } = "";
        public int GetInstanceID() => id;
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) => a ? ReferenceEquals(a, b) : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override int GetHashCode() => id;
        /// <summary>
        /// Destroy takes effect at once in this stub, unlike Unity, which destroys the object at
        /// the end of the current frame, so here the object is already gone on the caller's next
        /// line.
        /// </summary>
        public static void Destroy(Object o) => DestroyImmediate(o);
        public static void DestroyImmediate(Object o)
        {
            if (!o) return;
            if (o is GameObject go) go.DestroyTree();
            else if (o is Component c && !(c is Transform)) c.gameObject.RemoveComponent(c);
            else o.destroyed = true;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Engine.Clone(original, null, position, rotation, true) as T;
        /// <summary>Copies under a parent, as the engine does before the copy can wake.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object =>
            Engine.Clone(original, parent, Vector3.zero, Quaternion.identity, false) as T;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;
        public int layer;
        public GameObject(string name = "GameObject") { this.name = name; components.Add(new Transform { gameObject = this }); }
        public Transform transform => (Transform)components[0];
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (!transform.parent || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) { active = value; Engine.Wake(this); }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var component = Engine.Create(type, this);
            Engine.Wake(this);
            return component;
        }
        internal void RemoveComponent(Component c)
        {
            if (c is Behaviour b && b.awoken) Engine.Send(b, "OnDestroy");
            components.Remove(c); c.destroyed = true;
            Engine.Behaviours.Remove(c as MonoBehaviour); Physics.Colliders.Remove(c as Collider); Physics.Bodies.Remove(c as Rigidbody);
        }
        internal void DestroyTree()
        {
            if (destroyed) return;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyTree();
            foreach (var c in components.ToArray().Reverse()) if (!(c is Transform)) RemoveComponent(c);
            if (transform.parent) transform.parent.children.Remove(transform);
            destroyed = transform.destroyed = true;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            if (includeInactive || activeInHierarchy)
            {
                found.AddRange(components.OfType<T>());
                foreach (Transform child in transform.children) found.AddRange(child.gameObject.GetComponentsInChildren<T>(includeInactive));
            }
            return found.ToArray();
        }
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t; t = t.parent) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public new string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool awoken;
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    public sealed class Transform : Component, IEnumerable
    {
        internal Transform parent_;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition, localScale = Vector3.one;
        public Quaternion localRotation = Quaternion.identity;
        public Transform parent => parent_;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        public void SetParent(Transform value, bool worldPositionStays = true)
        {
            Vector3 p = position; Quaternion r = rotation;
            if (parent_) parent_.children.Remove(this);
            parent_ = value;
            if (value) value.children.Add(this);
            if (worldPositionStays) { position = p; rotation = r; }
            Engine.Wake(gameObject);
        }
        public Matrix4x4 localToWorldMatrix => parent_ ? parent_.localToWorldMatrix * Matrix4x4.TRS(localPosition, localRotation, localScale) : Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 position
        {
            get => parent_ ? parent_.TransformPoint(localPosition) : localPosition;
            set => localPosition = parent_ ? parent_.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => parent_ ? parent_.rotation * localRotation : localRotation;
            set => localRotation = parent_ ? Quaternion.Inverse(parent_.rotation) * value : value;
        }
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 lossyScale => localToWorldMatrix.lossyScale;
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public bool IsChildOf(Transform other)
        {
            for (var t = this; t; t = t.parent_) if (t == other) return true;
            return false;
        }
        public void Rotate(Vector3 axis, float angle, Space space = Space.Self)
        {
            if (space == Space.Self) localRotation = localRotation * Quaternion.AngleAxis(angle, axis);
            else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
        }
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
                if (!(t = t.children.FirstOrDefault(c => c.name == part))) return null;
            return t;
        }
    }

    /// <summary>
    /// The engine's player loop: the host calls Frame or Run; every frame advances Time by one fixed step, runs
    /// FixedUpdate, steps physics, then Update, LateUpdate and OnGUI.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        public static void Frame()
        {
            // Each Frame runs FixedUpdate exactly once with deltaTime equal to the fixed step, so
            // Run(1f) is about 50 frames; Unity varies deltaTime with real time and may run
            // FixedUpdate zero or several times per frame.
            Time.frameCount++; Time.time += Time.fixedDeltaTime; Time.deltaTime = Time.fixedDeltaTime;
            Broadcast("FixedUpdate");
            Physics.Step(Time.fixedDeltaTime);
            Broadcast("Update");
            Broadcast("LateUpdate");
            GUI.Begin();
            Broadcast("OnGUI");
        }

        public static void Run(float seconds)
        {
            for (float end = Time.time + seconds - 1e-4f; Time.time < end;) Frame();
        }

        /// <summary>Destroys every object, as loading a new scene does; time runs on.</summary>
        public static void Reset()
        {
            foreach (var b in Behaviours.ToArray()) if (b) Object.DestroyImmediate(b.gameObject);
            foreach (var go in Physics.Colliders.Select(c => c.gameObject).ToArray()) Object.DestroyImmediate(go);
            Behaviours.Clear(); Physics.Colliders.Clear(); Physics.Bodies.Clear();
            Input.Clear(); GUI.Begin();
        }

        static void Broadcast(string message)
        {
            // Only Awake, OnDestroy and the loop messages are ever sent in this stub; Unity also
            // sends Start before a behaviour's first Update, and OnEnable and OnDisable when it or
            // its object is switched on or off.
            foreach (var b in Behaviours.ToArray()) if (b && b.awoken && b.isActiveAndEnabled) Send(b, message);
        }

        internal static void Send(Behaviour target, string message)
        {
            var key = (target.GetType(), message);
            if (!Messages.TryGetValue(key, out var method))
            {
                for (var t = target.GetType(); method == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[key] = method;
            }
            // An exception thrown by a message is rethrown here and ends the frame and the host's
            // run, unlike Unity, which logs it and goes on to the next behaviour.
            try { method?.Invoke(target, null); }
            catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }

        internal static Component Create(Type type, GameObject go)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = go;
            go.components.Add(component);
            if (component is MonoBehaviour mb) Behaviours.Add(mb);
            if (component is Collider collider) Physics.Colliders.Add(collider);
            if (component is Rigidbody body) Physics.Bodies.Add(body);
            return component;
        }

        /// <summary>Runs Awake once on every behaviour of an object tree that is active in hierarchy.</summary>
        internal static void Wake(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (var b in go.components.OfType<Behaviour>().ToArray())
                if (!b.awoken && b) { b.awoken = true; Send(b, "Awake"); }
            foreach (Transform child in go.transform) Wake(child.gameObject);
        }

        internal static Object Clone(Object original, Transform parent, Vector3 position, Quaternion rotation, bool place)
        {
            var source = original is Component c ? c.gameObject : (GameObject)original;
            var map = new Dictionary<Object, Object>();
            var copy = Copy(source, map);
            foreach (var pair in map)
                if (pair.Key is Component from && !(from is Transform)) CopyFields(from, (Component)pair.Value, map);
            if (place) { copy.transform.localPosition = position; copy.transform.localRotation = rotation; }
            copy.transform.SetParent(parent, false);
            return map[original];
        }

        static GameObject Copy(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { layer = source.layer };
            copy.active = source.activeSelf;
            map[source] = copy; map[source.transform] = copy.transform;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (var c in source.components) if (!(c is Transform)) map[c] = Create(c.GetType(), copy);
            foreach (Transform child in source.transform)
            {
                var childCopy = Copy(child.gameObject, map);
                childCopy.transform.parent_ = copy.transform; copy.transform.children.Add(childCopy.transform);
            }
            return copy;
        }

        /// <summary>
        /// Copies the serialized fields: all fields of engine components, and the public or [SerializeField],
        /// writable, not [NonSerialized] fields of scripts. References into the copied tree point at the copies.
        /// </summary>
        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (var t = from.GetType(); t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
            {
                bool engine = t.Namespace == "UnityEngine";
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Any field type is copied here, and Remap hands back plain class instances
                    // and dictionaries unchanged, so original and copy share them; Unity
                    // deep-copies serializable classes and skips types it cannot serialize, such
                    // as dictionaries.
                    bool serialized = engine || ((f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsNotSerialized);
                    if (serialized && !f.IsInitOnly) f.SetValue(to, Remap(f.GetValue(from), map));
                }
            }
            if (from is Behaviour b) ((Behaviour)to).enabled = b.enabled;
        }

        static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o) return map.TryGetValue(o, out var mapped) ? mapped : o;
            if (value is Array array)
            {
                var copy = (Array)array.Clone();
                for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map), i);
                return copy;
            }
            if (value is IList list && value.GetType().IsGenericType)
            {
                var copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (var item in list) copy.Add(Remap(item, map));
                return copy;
            }
            return value;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        /// <summary>
        /// The fixed step is a constant 0.02 s in this stub, while Unity's default of 0.02 can be
        /// changed by assigning Time.fixedDeltaTime.
        /// </summary>
        public static float fixedDeltaTime => 0.02f;
        public static int frameCount { get; internal set; }
    }
}
