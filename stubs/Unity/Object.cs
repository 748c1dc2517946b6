// Stand-in for Unity's object model (UnityEngine.Object, GameObject, Component, Behaviour, MonoBehaviour,
// Transform, RectTransform): objects, components, hierarchy, Instantiate and Destroy as Unity has them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityStandIn;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        private string _name = "";

        public virtual string name { get => _name; set => _name = value; }

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        /// <summary>
        /// Compares references only, so Equals(null) on a destroyed object is false. In Unity,
        /// Equals treats a destroyed object as equal to null.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => $"{name} ({GetType().Name})";

        public static void Destroy(Object obj) => Player.Destroy(obj);

        public static T FindFirstObjectByType<T>() where T : Object =>
            GameObject.all.Where(g => !g.destroyed && g.activeInHierarchy).Select(g => g.GetComponent<T>()).FirstOrDefault(c => c != null);

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        // Copies the hierarchy; fields that referred inside the original point at the matching copies.
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            // Anything that is neither a component nor a GameObject, such as a Material, fails
            // this cast and throws; Unity can instantiate any Object.
            var source = original is Component c ? c.gameObject : (GameObject)(Object)original;
            var map = new Dictionary<Object, Object>();
            var copy = CloneObjects(source, map);
            foreach (var pair in map)
                if (pair.Key is Component from && !(from is Transform))
                    CopyFields(from, (Component)pair.Value, map);
            if (parent != null) copy.transform.SetParent(parent, false);
            copy.name = source.name + "(Clone)";
            Player.Activated(copy);
            return (T)map[original];
        }

        static GameObject CloneObjects(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : new Type[0]);
            copy.tag = source.tag;
            copy.layer = source.layer;
            copy.activeSelfValue = source.activeSelf;
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.CopyLocal(source.transform);
            foreach (var component in source.components.Where(x => !(x is Transform)))
                map[component] = copy.AddComponentInternal(component.GetType(), false);
            foreach (Transform child in source.transform)
                CloneObjects(child.gameObject, map).transform.SetParent(copy.transform, false);
            return copy;
        }

        // Serialized fields only: public or [SerializeField], of values, objects, arrays and lists, and events.
        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (var type = from.GetType(); type != typeof(Component); type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Unlike Unity, public fields marked NonSerialized are still copied here.
                    // Fields holding plain serializable class instances keep whatever the new
                    // component's constructor gave them, and cloned arrays stay shallow; Unity
                    // deep-copies such values.
                    if (!field.IsPublic && field.GetCustomAttribute<SerializeField>() == null) continue;
                    var value = field.GetValue(from);
                    var fieldType = field.FieldType;
                    if (value is Events.UnityEventBase ev)
                        ((Events.UnityEventBase)field.GetValue(to)).CopyPersistentCalls(ev, map);
                    else if (value is Object o)
                        field.SetValue(to, map.TryGetValue(o, out var mapped) ? mapped : o);
                    else if (value is Array array)
                    {
                        var clone = (Array)array.Clone();
                        for (int i = 0; i < clone.Length; i++)
                            if (clone.GetValue(i) is Object item && map.TryGetValue(item, out var m)) clone.SetValue(m, i);
                        field.SetValue(to, clone);
                    }
                    else if (value is IList list && fieldType.IsGenericType)
                    {
                        var clone = (IList)Activator.CreateInstance(fieldType);
                        foreach (var item in list) clone.Add(item is Object o2 && map.TryGetValue(o2, out var m) ? m : item);
                        field.SetValue(to, clone);
                    }
                    else if (fieldType.IsValueType || fieldType == typeof(string))
                        field.SetValue(to, value);
                }
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfValue = true;

        public Transform transform { get; private set; }
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }

        public GameObject(string name = "New Game Object", params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this;
            this.components.Add(transform);
            all.Add(this);
            foreach (var type in components.Where(t => !typeof(Transform).IsAssignableFrom(t)))
                AddComponent(type);
        }

        public GameObject gameObject => this;
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => activeSelfValue && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelfValue == value) return;
            bool was = activeInHierarchy;
            activeSelfValue = value;
            if (was != activeInHierarchy)
            {
                if (value) Player.Activated(this);
                else Player.Deactivated(this);
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type) => AddComponentInternal(type, true);

        internal Component AddComponentInternal(Type type, bool awake)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            // Unity's serializer leaves the string fields of a component empty, not null.
            foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (field.FieldType == typeof(string) && field.GetValue(component) == null && (field.IsPublic || field.GetCustomAttribute<SerializeField>() != null))
                    field.SetValue(component, "");
            components.Add(component);
            Player.Added(component, awake);
            return component;
        }

        public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();

        public T GetComponentInParent<T>()
        {
            // Walks every parent, whether active or not; Unity's GetComponentInParent by default
            // skips components on inactive objects.
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            transform.Subtree().Where(t => includeInactive || t.gameObject.activeInHierarchy)
                .SelectMany(t => t.gameObject.components.Where(c => !c.destroyed).OfType<T>()).ToArray();

        public bool CompareTag(string tag) => this.tag == tag;

        /// <summary>
        /// A tag that is not defined gives null here, unlike Unity, which throws.
        /// </summary>
        public static GameObject FindWithTag(string tag) => all.FirstOrDefault(g => !g.destroyed && g.activeInHierarchy && g.tag == tag);
        public static GameObject FindGameObjectWithTag(string tag) => FindWithTag(tag);
    }

    public class Component : Object
    {
        internal bool awoken, started;

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }

        public bool CompareTag(string tag) => gameObject.CompareTag(tag);
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        // What `show` prints of this part beside its place, or null.
        internal virtual string Describe() => null;
    }

    public class Behaviour : Component
    {
        [SerializeField] private bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (awoken && gameObject.activeInHierarchy) Player.Call(this, value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => m_Enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => Player.StartCoroutine(this, routine);
        public void StopAllCoroutines() => Player.StopCoroutines(this);
    }

    public class Transform : Component, IEnumerable
    {
        private Transform _parent;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value, true); }

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 position = this.position, scale = lossyScale;
            Quaternion rotation = this.rotation;
            bool wasActive = gameObject.activeInHierarchy;
            _parent?.children.Remove(this);
            _parent = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
            {
                this.position = position;
                this.rotation = rotation;
                localScale = newParent == null ? scale : Vector3.Scale(scale, newParent.lossyScale.Reciprocal());
            }
            if (wasActive != gameObject.activeInHierarchy)
            {
                if (wasActive) Player.Deactivated(gameObject);
                else Player.Activated(gameObject);
            }
        }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);
        public Vector3 InverseTransformPoint(Vector3 point) =>
            Vector3.Scale(Quaternion.Inverse(rotation) * (point - position), lossyScale.Reciprocal());

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        internal IEnumerable<Transform> Subtree() => new[] { this }.Concat(children.ToList().SelectMany(c => c.Subtree()));

        internal string Path() => _parent == null ? name : _parent.Path() + "/" + name;

        internal virtual void CopyLocal(Transform from)
        {
            localPosition = from.localPosition;
            localRotation = from.localRotation;
            localScale = from.localScale;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        // Corners clockwise from the bottom left, around the pivot at the centre.
        public void GetWorldCorners(Vector3[] corners)
        {
            // Only sizeDelta sets the rect here, as its full width and height, since this stub has
            // no anchors and no movable pivot. In Unity the rect also depends on anchors, the
            // parent's size and the pivot.
            float w = sizeDelta.x / 2f, h = sizeDelta.y / 2f;
            corners[0] = TransformPoint(new Vector3(-w, -h, 0f));
            corners[1] = TransformPoint(new Vector3(-w, h, 0f));
            corners[2] = TransformPoint(new Vector3(w, h, 0f));
            corners[3] = TransformPoint(new Vector3(w, -h, 0f));
        }

        internal override void CopyLocal(Transform from)
        {
            base.CopyLocal(from);
            sizeDelta = ((RectTransform)from).sizeDelta;
        }
    }
}
