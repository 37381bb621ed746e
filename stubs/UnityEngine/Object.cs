// Stand-in for the engine's object model (UnityEngine.Object, GameObject, Component, Transform,
// Behaviour, MonoBehaviour): objects live in one scene list, components get their lifecycle
// messages from Frame.Step, and a destroyed object compares equal to null.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int s_nextId;
        private int m_instanceId = ++s_nextId;
        internal bool m_destroyed;
        private bool m_keptOnLoad;

        private string m_name = "";
        public virtual string name { get => m_name; set => m_name = value; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_instanceId;
        /// <summary>A copy is an object of its own, with its own id.</summary>
        internal void TakeNewId() => m_instanceId = ++s_nextId;

        public static implicit operator bool(Object obj) => !ReferenceEquals(obj, null) && !obj.m_destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override int GetHashCode() => m_instanceId;
        public override string ToString() => name;

        /// <summary>
        /// With no delay the object is destroyed at once here, so it reads as null right after the
        /// call. Unity postpones the destruction until the end of the current frame update.
        /// </summary>
        public static void Destroy(Object obj, float delay = 0f)
        {
            if (!obj) return;
            if (delay > 0f) { Frame.Schedule(Time.time + delay, () => Destroy(obj)); return; }
            DestroyImmediate(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!obj) return;
            switch (obj)
            {
                case GameObject go: go.DestroyHierarchy(); break;
                // Destroying a Transform here takes down its whole game object. Unity refuses to
                // destroy a Transform component and logs an error.
                case Transform t: t.gameObject.DestroyHierarchy(); break;
                case Component c: c.gameObject.RemoveComponent(c); break;
                default: obj.m_destroyed = true; break;
            }
        }

        public static void DontDestroyOnLoad(Object target) => (target is Component c ? c.gameObject : target).m_keptOnLoad = true;

        /// <summary>Whether a scene load spares the object (marked by DontDestroyOnLoad).</summary>
        public static bool IsKeptOnLoad(Object obj) => obj && obj.m_keptOnLoad;

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, null, null, parent);
        /// <summary>
        /// instantiateInWorldSpace is ignored here. The copy always keeps its local position and
        /// rotation under parent, which matches Unity only when the argument is false.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object => (T)Clone(original, null, null, parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Clone(original, position, rotation, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)Clone(original, position, rotation, parent);
        public static Object Instantiate(Object original) => Clone(original, null, null, null);

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None);
        /// <summary>
        /// The sort mode is ignored, so InstanceID gives no ordering here, unlike Unity.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object =>
            GameObject.s_all.Where(g => g.activeInHierarchy).SelectMany(g => g.m_components).OfType<T>()
                .Concat(GameObject.s_all.Where(g => g.activeInHierarchy).OfType<T>()).ToArray();

        private static Object Clone(Object original, Vector3? position, Quaternion? rotation, Transform parent)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null) throw new ArgumentException("Only game objects and components can be instantiated.");
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject copy = source.CloneHierarchy(map, parent);
            copy.name = source.name + "(Clone)";
            if (position.HasValue) copy.transform.position = position.Value;
            if (rotation.HasValue) copy.transform.rotation = rotation.Value;
            foreach (var pair in map.ToList())
                if (pair.Value is Component component) GameObject.Remap(component, map);
            copy.Activate();
            return original is GameObject ? copy : (Object)map[original];
        }
    }

    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_activeSelf = true;
        private bool m_awakened;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            m_components.Add(components.Contains(typeof(RectTransform)) ? new RectTransform { m_gameObject = this } : new Transform { m_gameObject = this });
            s_all.Add(this);
            foreach (Type type in components.Where(t => t != typeof(RectTransform))) AddComponent(type);
        }

        public Transform transform => (Transform)m_components[0];
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => !m_destroyed && m_activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public bool CompareTag(string other) => tag == other;

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            bool was = activeInHierarchy;
            m_activeSelf = value;
            // Wake returns early for a MonoBehaviour that is already awake, so re-activating an
            // object sends it no OnEnable here. Unity sends OnEnable each time an enabled
            // behaviour becomes active again.
            if (!was && activeInHierarchy) Activate();
            else if (was && !activeInHierarchy) foreach (var go in Hierarchy()) foreach (var b in go.m_components.OfType<Behaviour>().ToList()) if (b.enabled) b.Send("OnDisable");
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.m_gameObject = this;
            m_components.Add(component);
            if (activeInHierarchy) component.Wake();
            return component;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => m_components.FirstOrDefault(type.IsInstanceOfType);
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T[] GetComponents<T>() => m_components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            Hierarchy().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.m_components.OfType<T>()).ToArray();
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent) { T found = t.gameObject.GetComponent<T>(); if (found != null) return found; }
            return default;
        }

        /// <summary>
        /// Only the object's own name is matched here. Unity also accepts a slash-separated
        /// hierarchy path.
        /// </summary>
        public static GameObject Find(string name) => s_all.FirstOrDefault(g => g.activeInHierarchy && g.name == name);

        /// <summary>
        /// A message that no component handles is silently dropped here. With its default option,
        /// Unity logs an error when no receiver has the method.
        /// </summary>
        public void SendMessage(string methodName, object value = null)
        {
            foreach (var component in m_components.OfType<MonoBehaviour>().ToList())
                component.Send(methodName, value == null ? Array.Empty<object>() : new[] { value });
        }

        internal IEnumerable<GameObject> Hierarchy()
        {
            yield return this;
            foreach (Transform child in transform.m_children.ToList())
                foreach (var go in child.gameObject.Hierarchy()) yield return go;
        }

        internal void Activate()
        {
            if (!activeInHierarchy) return;
            foreach (var go in Hierarchy().ToList())
                if (go.activeInHierarchy)
                    foreach (var component in go.m_components.ToList()) component.Wake();
        }

        internal void RemoveComponent(Component component)
        {
            if (component.m_destroyed) return;
            if (component is Behaviour b && b.enabled && b.m_awake && activeInHierarchy) b.Send("OnDisable");
            if (component is MonoBehaviour mb && mb.m_awake) mb.Send("OnDestroy");
            component.m_destroyed = true;
            m_components.Remove(component);
        }

        internal void DestroyHierarchy()
        {
            if (m_destroyed) return;
            foreach (Transform child in transform.m_children.ToList()) child.gameObject.DestroyHierarchy();
            foreach (var component in m_components.Skip(1).Reverse().ToList()) RemoveComponent(component);
            m_destroyed = true;
            transform.m_destroyed = true;
            transform.SetParent(null);
            s_all.Remove(this);
        }

        internal GameObject CloneHierarchy(Dictionary<object, object> map, Transform parent)
        {
            var copy = new GameObject(name, transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes) { layer = layer, tag = tag, m_activeSelf = m_activeSelf };
            map[this] = copy;
            map[transform] = copy.transform;
            copy.transform.m_localPosition = transform.m_localPosition;
            copy.transform.m_localRotation = transform.m_localRotation;
            copy.transform.localScale = transform.localScale;
            if (transform is RectTransform rect) ((RectTransform)copy.transform).CopyRect(rect);
            var children = transform.m_children.ToList();
            if (parent != null) copy.transform.SetParent(parent, false);
            foreach (var component in m_components.Skip(1))
            {
                var clone = (Component)component.ShallowCopy();
                clone.m_gameObject = copy;
                clone.Reset();
                copy.m_components.Add(clone);
                map[component] = clone;
            }
            foreach (Transform child in children)
                child.gameObject.CloneHierarchy(map, copy.transform);
            return copy;
        }

        internal static void Remap(Component component, Dictionary<object, object> map)
        {
            if (component is Transform) return; // the hierarchy is already wired by CloneHierarchy
            for (Type type = component.GetType(); type != null && type != typeof(Component); type = type.BaseType)
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = field.GetValue(component);
                    if (value == null || field.IsInitOnly && !(value is Object)) continue;
                    if (value is Object && map.TryGetValue(value, out object mapped)) field.SetValue(component, mapped);
                    else if (value is IList list && !(value is Array array && array.Length == 0) && IsSerializedList(field))
                    {
                        IList copy = value is Array a ? (IList)a.Clone() : (IList)Activator.CreateInstance(value.GetType(), list);
                        for (int i = 0; i < copy.Count; i++)
                            if (copy[i] != null && map.TryGetValue(copy[i], out object item)) copy[i] = item;
                            else if (copy[i] != null && !(copy[i] is Object) && !(copy[i] is string) && copy[i].GetType().IsSerializable) copy[i] = SerializedCopy(copy[i], map);
                        field.SetValue(component, copy);
                    }
                }
        }

        /// <summary>A serialized element is copied with the object, its references remapped to the copy.</summary>
        private static object SerializedCopy(object element, Dictionary<object, object> map)
        {
            if (element.GetType().IsValueType) return element;
            object copy = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(element, null);
            foreach (FieldInfo field in copy.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (field.GetValue(copy) is Object reference && map.TryGetValue(reference, out object mapped)) field.SetValue(copy, mapped);
            return copy;
        }

        private static bool IsSerializedList(FieldInfo field) =>
            !field.IsStatic && (field.IsPublic || field.GetCustomAttribute<SerializeField>() != null) &&
            field.GetCustomAttribute<NonSerializedAttribute>() == null;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        internal bool m_awake;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        public override string name { get => m_gameObject?.name; set { if (m_gameObject != null) m_gameObject.name = value; } }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public bool CompareTag(string other) => gameObject.CompareTag(other);

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public void SendMessage(string methodName, object value = null) => gameObject.SendMessage(methodName, value);

        internal object ShallowCopy() { var copy = (Component)MemberwiseClone(); copy.TakeNewId(); return copy; }
        internal virtual void Reset() { m_awake = false; }
        internal virtual void Wake() { m_awake = true; }
    }

    public class Transform : Component, IEnumerable
    {
        internal Vector3 m_localPosition;
        internal Quaternion m_localRotation = Quaternion.identity;
        internal readonly List<Transform> m_children = new List<Transform>();
        private Transform m_parent;

        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get => m_parent; set => SetParent(value); }
        public Transform root => m_parent == null ? this : m_parent.root;
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];
        /// <summary>
        /// Only direct children are searched, by name. Unity's Transform.Find also follows
        /// slash-separated paths to deeper descendants.
        /// </summary>
        public Transform Find(string n) => m_children.FirstOrDefault(c => c.name == n);
        public IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();

        public Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }
        public Quaternion localRotation { get => m_localRotation; set => m_localRotation = value; }

        public Vector3 position
        {
            get => m_parent == null ? m_localPosition : m_parent.TransformPoint(m_localPosition);
            set => m_localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation;
            set => m_localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        /// <summary>
        /// Only this transform's localScale is applied, not the scales of its ancestors. Unity maps
        /// points through the full local-to-world matrix, so scaled parents nested below the root
        /// give different results.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(localScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        /// <summary>
        /// The offset is applied in world space here. Unity's Translate without a Space argument
        /// moves along the transform's own axes.
        /// </summary>
        public void Translate(Vector3 d) => position += d;
        public void LookAt(Vector3 target) => rotation = Quaternion.LookRotation(target - position);

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 p = position; Quaternion r = rotation;
            m_parent?.m_children.Remove(this);
            m_parent = newParent;
            newParent?.m_children.Add(this);
            if (worldPositionStays) { position = p; rotation = r; }
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.m_parent) if (t == other) return true;
            return false;
        }

        /// <summary>
        /// A root transform always reports 0 here, and SetSiblingIndex does nothing for it. Unity
        /// orders root objects within the scene.
        /// </summary>
        public int GetSiblingIndex() => m_parent == null ? 0 : m_parent.m_children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (m_parent == null) return;
            m_parent.m_children.Remove(this);
            m_parent.m_children.Insert(Math.Max(0, Math.Min(index, m_parent.m_children.Count)), this);
        }

        public Vector3 lossyScale => m_parent == null ? localScale : Vector3.Scale(m_parent.lossyScale, localScale);
    }

    public class Behaviour : Component
    {
        private bool m_enabled = true;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (m_awake && gameObject.activeInHierarchy) Send(value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => enabled && gameObject && gameObject.activeInHierarchy;

        internal virtual void Send(string message, params object[] args) { }
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();
        internal bool m_started;
        internal List<Coroutine> m_coroutines = new List<Coroutine>();
        internal List<(string method, float at, float repeat)> m_invokes = new List<(string, float, float)>();

        internal override void Reset()
        {
            base.Reset();
            m_started = false;
            m_coroutines = new List<Coroutine>();
            m_invokes = new List<(string, float, float)>();
        }

        internal override void Wake()
        {
            if (m_awake) return;
            m_awake = true;
            Send("Awake");
            if (enabled && gameObject && gameObject.activeInHierarchy && !m_destroyed) Send("OnEnable");
        }

        internal static MethodInfo Message(Type type, string name)
        {
            if (s_messages.TryGetValue((type, name), out var method)) return method;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && method == null; t = t.BaseType)
                method = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == name && !m.IsAbstract);
            return s_messages[(type, name)] = method;
        }

        internal override void Send(string message, params object[] args)
        {
            MethodInfo method = Message(GetType(), message);
            if (method == null) return;
            object[] call = method.GetParameters().Length == args.Length ? args : Array.Empty<object>();
            if (call.Length != method.GetParameters().Length) return;
            try
            {
                object result = method.Invoke(this, call);
                if (result is IEnumerator routine) StartCoroutine(routine);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        /// <summary>
        /// The routine starts even when the game object is inactive. Unity refuses to start a
        /// coroutine on an inactive object and logs an error.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(routine);
            m_coroutines.Add(coroutine);
            coroutine.Advance();
            return coroutine;
        }

        public Coroutine StartCoroutine(string methodName) => StartCoroutine((IEnumerator)Message(GetType(), methodName).Invoke(this, null));
        public void StopCoroutine(Coroutine routine) { if (routine != null) { routine.m_done = true; m_coroutines.Remove(routine); } }
        public void StopCoroutine(IEnumerator routine) => m_coroutines.RemoveAll(c => c.m_routine == routine);
        public void StopAllCoroutines() => m_coroutines.Clear();

        public void Invoke(string methodName, float time) => m_invokes.Add((methodName, Time.time + time, -1f));
        public void InvokeRepeating(string methodName, float time, float repeatRate) => m_invokes.Add((methodName, Time.time + time, repeatRate));
        public void CancelInvoke() => m_invokes.Clear();
        public void CancelInvoke(string methodName) => m_invokes.RemoveAll(i => i.method == methodName);
        public bool IsInvoking(string methodName) => m_invokes.Any(i => i.method == methodName);
        public bool IsInvoking() => m_invokes.Count > 0;

        public static void print(object message) => Debug.Log(message);
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_seconds;
        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }

    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float m_until;
        public WaitForSecondsRealtime(float time) { m_until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < m_until;
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> m_predicate;
        public WaitUntil(Func<bool> predicate) { m_predicate = predicate; }
        public override bool keepWaiting => !m_predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> m_predicate;
        public WaitWhile(Func<bool> predicate) { m_predicate = predicate; }
        public override bool keepWaiting => m_predicate();
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly IEnumerator m_routine;
        private readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        private float m_resumeAt;
        private Coroutine m_waitFor;
        internal bool m_done;

        internal Coroutine(IEnumerator routine) { m_routine = routine; m_stack.Push(routine); }

        // Runs the routine until its next wait; returns false once it has finished.
        internal bool Advance()
        {
            if (m_done) return false;
            if (Time.time < m_resumeAt || m_waitFor != null && !m_waitFor.m_done) return true;
            m_waitFor = null;
            while (m_stack.Count > 0)
            {
                IEnumerator top = m_stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); m_done = true; return false; }
                if (!more) { m_stack.Pop(); continue; }
                switch (top.Current)
                {
                    case WaitForSeconds wait: m_resumeAt = Time.time + wait.m_seconds; return true;
                    case Coroutine other: m_waitFor = other; return true;
                    case IEnumerator nested: m_stack.Push(nested); continue;
                    default: return true;
                }
            }
            m_done = true;
            return false;
        }
    }
}
