// Stand-in for Unity's engine: the object model (Object, GameObject, Component, Transform, MonoBehaviour and
// coroutines), doing what Unity does for the calls this project makes. UnityHost (Host.cs) sends the messages.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        internal bool _destroyed;
        private string _name = "";

        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a._destroyed;
            bool bNull = b is null || b._destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && _destroyed;

        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        public override string ToString() => name + " (" + GetType().Name + ")";

        /// <summary>Destroys the object at the end of the current frame.</summary>
        public static void Destroy(Object obj)
        {
            if (obj != null) UnityHost.PendingDestroys.Add(obj);
        }

        public static void DestroyImmediate(Object obj) => UnityHost.DestroyNow(obj);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            GameObject source = original is Component c ? c.gameObject : original as GameObject;
            var map = new Dictionary<object, object>();
            GameObject copy = CloneHierarchy(source, map);
            copy.transform.SetParent(parent, false);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            foreach (object cloned in map.Values)
            {
                if (cloned is Component component && component != copy.transform) RemapFields(component, map);
            }
            UnityHost.Activate(copy);
            return (T)map[original];
        }

        private static GameObject CloneHierarchy(GameObject source, Dictionary<object, object> map)
        {
            var copy = new GameObject(map.Count == 0 ? source.name + "(Clone)" : source.name)
            {
                layer = source.layer, tag = source.tag, _activeSelf = source.activeSelf
            };
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (Component component in source._components)
            {
                if (component is Transform) continue;
                // The clone is a shallow memberwise copy of every field, so lists, arrays and
                // other referenced objects stay shared with the original; Unity instead copies
                // only serialized fields, each into new data, and leaves other fields at their
                // initial values.
                var clone = (Component)component.MemberwiseClone();
                clone.gameObject = copy;
                if (clone is MonoBehaviour mb) mb.ResetLifecycle();
                copy._components.Add(clone);
                map[component] = clone;
            }
            foreach (Transform child in source.transform._children.ToArray())
            {
                CloneHierarchy(child.gameObject, map).transform.SetParent(copy.transform, false);
            }
            return copy;
        }

        private static void RemapFields(Component component, Dictionary<object, object> map)
        {
            for (Type t = component.GetType(); t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = f.GetValue(component);
                    // Only a field that points straight at a copied object or component is
                    // remapped; Unity also remaps such references held inside serialized arrays
                    // and lists.
                    if (value != null && map.TryGetValue(value, out object mapped)) f.SetValue(component, mapped);
                }
            }
        }

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in UnityHost.SceneObjects)
            {
                if (findObjectsInactive == FindObjectsInactive.Exclude && !go.activeInHierarchy) continue;
                foreach (Component component in go._components)
                {
                    // Only components are collected, so asking for GameObject finds nothing here,
                    // unlike Unity, which returns the GameObjects themselves.
                    if (component is T t) found.Add(t);
                }
            }
            return found.ToArray();
        }

        public static T FindAnyObjectByType<T>() where T : Object
        {
            T[] all = FindObjectsByType<T>(FindObjectsInactive.Exclude);
            return all.Length > 0 ? all[0] : null;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal bool _activeSelf = true;

        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted here; Unity throws when the tag is not defined in the project.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public Transform transform { get; }
        public SceneManagement.Scene scene => new SceneManagement.Scene(UnityHost.SceneName);
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            _components.Add(transform);
            UnityHost.SceneObjects.Add(this);
        }

        public void SetActive(bool value)
        {
            if (value == _activeSelf) return;
            bool parentActive = transform.parent == null || transform.parent.gameObject.activeInHierarchy;
            if (!value && parentActive) UnityHost.Deactivate(this);
            _activeSelf = value;
            if (value && parentActive) UnityHost.Activate(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (type.GetCustomAttribute<DisallowMultipleComponent>(true) != null && GetComponent(type) != null)
            {
                Debug.LogError($"Can't add component '{type.Name}' to {name} because such a component is already added to the game object!");
                return null;
            }
            foreach (RequireComponent require in type.GetCustomAttributes<RequireComponent>(true))
            {
                if (GetComponent(require.m_Type0) == null) AddComponent(require.m_Type0);
            }
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            _components.Add(component);
            if (component is MonoBehaviour mb) UnityHost.OnAdded(mb);
            return component;
        }

        public T GetComponent<T>() => GetComponent(typeof(T)) is T t ? t : default;

        public Component GetComponent(Type type)
        {
            foreach (Component component in _components)
            {
                if (type.IsInstanceOfType(component)) return component;
            }
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component component in _components)
            {
                if (component is T t) list.Add(t);
            }
            return list.ToArray();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            CollectInChildren(this, includeInactive, list);
            return list.ToArray();
        }

        private static void CollectInChildren<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            list.AddRange(go.GetComponents<T>());
            foreach (Transform child in go.transform._children)
            {
                CollectInChildren(child.gameObject, includeInactive, list);
            }
        }

        public T GetComponentInParent<T>()
        {
            // Inactive parents are searched here as well; Unity's GetComponentInParent skips
            // inactive GameObjects unless asked to include them.
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour mb) UnityHost.OnEnabledChanged(mb);
            }
        }

        public bool isActiveAndEnabled => _enabled && gameObject.activeInHierarchy;
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour Owner;
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal bool Finished;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            Stack.Push(routine);
        }

        /// <summary>Runs until the next <c>yield return null</c>; a yielded IEnumerator runs nested at once.</summary>
        internal void Advance()
        {
            while (!Finished && Stack.Count > 0)
            {
                IEnumerator top = Stack.Peek();
                if (!top.MoveNext())
                {
                    Stack.Pop();
                    continue;
                }
                if (top.Current is IEnumerator nested)
                {
                    Stack.Push(nested);
                    continue;
                }
                // Any other yielded value, including WaitForSeconds, resumes on the next frame
                // here; Unity waits for what such instructions describe.
                return;
            }
            Finished = true;
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool _awoken;
        internal bool _onEnableCalled;
        internal bool _started;

        internal void ResetLifecycle()
        {
            _awoken = false;
            _onEnableCalled = false;
            _started = false;
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // Starts even when the GameObject is inactive; Unity logs an error and does not start
            // the coroutine then.
            var coroutine = new Coroutine(this, routine);
            UnityHost.Coroutines.Add(coroutine);
            coroutine.Advance();
            return coroutine;
        }

        public void StopCoroutine(Coroutine coroutine)
        {
            if (coroutine != null) coroutine.Finished = true;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            // Awake and OnEnable are not called here; Unity calls both on a ScriptableObject made
            // by CreateInstance.
            T instance = (T)Activator.CreateInstance(typeof(T), true);
            instance.name = "";
            return instance;
        }
    }

    public sealed class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> _children = new List<Transform>();
        private Transform _parent;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get => _parent;
            set => SetParent(value, true);
        }

        public int childCount => _children.Count;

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

        /// <summary>Component-wise product of the scales up the hierarchy (no skew).</summary>
        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public Vector3 forward => rotation * Vector3.forward;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return _parent == null ? local : _parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 TransformPoint(Vector3 point) => localToWorldMatrix.MultiplyPoint3x4(point);
        public Vector3 InverseTransformPoint(Vector3 point) => worldToLocalMatrix.MultiplyPoint3x4(point);

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            _parent?._children.Remove(this);
            _parent = newParent;
            _parent?._children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                Vector3 parentScale = _parent == null ? Vector3.one : _parent.lossyScale;
                localScale = new Vector3(worldScale.x / parentScale.x, worldScale.y / parentScale.y, worldScale.z / parentScale.z);
            }
        }

        public Transform Find(string childName)
        {
            // Matches only the exact name of a direct child; Unity also accepts a path such as a/b
            // and walks down it.
            foreach (Transform child in _children)
            {
                if (child.name == childName) return child;
            }
            return null;
        }

        public Transform GetChild(int index) => _children[index];

        public bool IsChildOf(Transform ancestor)
        {
            for (Transform t = this; t != null; t = t._parent)
            {
                if (t == ancestor) return true;
            }
            return false;
        }

        public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();
    }
}

namespace UnityEngine.SceneManagement
{
    public readonly struct Scene
    {
        public Scene(string name)
        {
            this.name = name;
        }

        public string name { get; }
    }
}
