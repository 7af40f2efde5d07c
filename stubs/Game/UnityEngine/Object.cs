// Stand-in for the game's engine (Unity): objects, game objects, components and the transform hierarchy.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontSave = 52, HideAndDontSave = 61 }

    public class Object : Il2CppSystem.Object
    {
        private static int nextId;
        internal static readonly List<Object> Live = new();
        private static readonly List<(Object Target, float At)> PendingDestroy = new();

        private int instanceId = ++nextId;
        private string ownName = string.Empty;
        internal bool destroyed;

        protected Object()
        {
            Live.Add(this);
        }

        public virtual string name
        {
            get => ownName;
            set => ownName = value ?? string.Empty;
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => instanceId;

        public override string ToString() => $"{name} ({GetType().Name})";

        public static implicit operator bool(Object obj) => obj is not null && !obj.destroyed;

        public static bool operator ==(Object left, Object right)
        {
            var leftAlive = left is not null && !left.destroyed;
            var rightAlive = right is not null && !right.destroyed;
            if (!leftAlive || !rightAlive)
                return leftAlive == rightAlive;
            return ReferenceEquals(left, right);
        }

        public static bool operator !=(Object left, Object right) => !(left == right);

        public override bool Equals(object other) => other is Object obj ? this == obj : other is null && !this;

        public override int GetHashCode() => instanceId;

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (obj)
                PendingDestroy.Add((obj, Time.time + t));
        }

        public static void DestroyImmediate(Object obj) => obj?.DestroyNow();

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go)
                go.transform.root.gameObject.ownScene = SceneManager.DontDestroyOnLoadScene;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)CloneOf(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            var copy = (T)CloneOf(original, null);
            (copy as GameObject ?? (copy as Component)?.gameObject)?.transform.SetParent(parent, worldPositionStays);
            return copy;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var copy = (T)CloneOf(original, null);
            (copy as GameObject ?? (copy as Component)?.gameObject)?.transform.SetPositionAndRotation(position, rotation);
            return copy;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            var copy = Instantiate(original, position, rotation);
            (copy as GameObject ?? (copy as Component)?.gameObject)?.transform.SetParent(parent, true);
            return copy;
        }

        /// <summary>
        /// A null original fails with a NullReferenceException when CloneRaw is called on it, while
        /// Unity's Instantiate throws an ArgumentException for a null original.
        /// </summary>
        private static Object CloneOf(Object original, Transform parent)
        {
            if (original is GameObject go)
                return go.Clone(parent);
            if (original is Component component)
                return component.gameObject.Clone(parent).GetComponent(component.GetType());
            var copy = original.CloneRaw();
            copy.name = original.name + "(Clone)";
            return copy;
        }

        /// <summary>A field-by-field copy that lives as a new object.</summary>
        internal Object CloneRaw()
        {
            // MemberwiseClone copies every field shallowly, so references keep pointing at the
            // original's objects. Unity's Instantiate copies only serialized fields and points
            // references within the cloned hierarchy at the clones.
            var copy = (Object)MemberwiseClone();
            copy.instanceId = ++nextId;
            copy.destroyed = false;
            Live.Add(copy);
            return copy;
        }

        /// <summary>
        /// Only marks the object dead and drops it from Live. No OnDestroy message is sent, while
        /// Unity sends OnDestroy to a MonoBehaviour that is destroyed.
        /// </summary>
        internal virtual void DestroyNow()
        {
            destroyed = true;
            Live.Remove(this);
        }

        /// <summary>Runs the destroys that are due; the start calls it at the end of each frame.</summary>
        internal static void ProcessPendingDestroys()
        {
            var due = PendingDestroy.Where(p => p.At <= Time.time).ToList();
            PendingDestroy.RemoveAll(p => p.At <= Time.time);
            foreach (var (target, _) in due)
                if (target)
                    target.DestroyNow();
        }

        /// <summary>
        /// Objects that are neither game objects nor components, such as meshes, materials and
        /// shaders, are always findable in this stub. Unity's FindObjectsOfType leaves out assets
        /// such as meshes and textures.
        /// </summary>
        internal virtual bool IsFindable(bool includeInactive) => true;

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            Live.OfType<T>().Where(o => !o.destroyed && o.IsFindable(includeInactive)).ToArray();

        public static Object[] FindObjectsOfType(Type type) =>
            Live.Where(o => type.IsInstanceOfType(o) && !o.destroyed && o.IsFindable(false)).ToArray();

        public static T FindObjectOfType<T>() where T : Object => FindObjectOfType<T>(false);

        public static T FindObjectOfType<T>(bool includeInactive) where T : Object =>
            FindObjectsOfType<T>(includeInactive).FirstOrDefault();
    }

    public class Component : Object
    {
        private GameObject owner;

        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;
        public string tag
        {
            get => owner.tag;
            set => owner.tag = value;
        }

        public override string name
        {
            get => owner?.name ?? base.name;
            set { if (owner is null) base.name = value; else owner.name = value; }
        }

        internal void Attach(GameObject go) => owner = go;

        internal override bool IsFindable(bool includeInactive) => owner is not null && owner.IsFindable(includeInactive);

        /// <summary>
        /// Destroying a Transform here just drops it from its owner's component list and leaves it
        /// as the owner's transform. Unity refuses to destroy a Transform component and logs an
        /// error.
        /// </summary>
        internal override void DestroyNow()
        {
            base.DestroyNow();
            owner?.RemoveComponent(this);
        }

        public bool CompareTag(string value) => owner.CompareTag(value);
        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type type) => owner.GetComponent(type);
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => owner.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new();
        private Transform ownTransform;
        internal Scene ownScene;
        private bool active = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, Array.Empty<Type>()) { }

        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            ownScene = SceneManager.GetActiveScene();
            var transformType = types.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            ownTransform = (Transform)Activator.CreateInstance(transformType);
            Adopt(ownTransform);
            foreach (var type in types.Where(t => !typeof(Transform).IsAssignableFrom(t)))
                AddComponent(type);
        }

        public GameObject(string name, Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Il2CppSystem.Type> types)
            : this(name, types.Select(t => t.Managed).ToArray()) { }

        public Transform transform => ownTransform;
        public GameObject gameObject => this;
        /// <summary>
        /// Any string is accepted as a tag in this stub, while Unity throws when a tag that is not
        /// defined in the project is set.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (ownTransform.parent is null || ownTransform.parent.gameObject.activeInHierarchy);
        public Scene scene => ownTransform.root.gameObject.ownScene;

        public void SetActive(bool value) => active = value;

        public bool CompareTag(string value) => tag == value;

        internal override bool IsFindable(bool includeInactive) =>
            scene.isLoaded && (includeInactive || activeInHierarchy);

        private void Adopt(Component component)
        {
            component.Attach(this);
            components.Add(component);
        }

        internal void RemoveComponent(Component component) => components.Remove(component);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type.IsInstanceOfType(ownTransform))
                    return ownTransform;
                var replacement = (Transform)Activator.CreateInstance(type);
                replacement.TakeOver(ownTransform);
                components.Remove(ownTransform);
                ownTransform.destroyed = true;
                Live.Remove(ownTransform);
                ownTransform = replacement;
                Adopt(replacement);
                return replacement;
            }
            var component = (Component)Activator.CreateInstance(type);
            Adopt(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);

        public Component GetComponent(Il2CppSystem.Type type) => GetComponent(type.Managed);

        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy)
                return;
            found.AddRange(go.components.OfType<T>());
            foreach (var child in go.transform.Children)
                Collect(child.gameObject, includeInactive, found);
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transform; t is not null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy)
                    continue;
                var match = t.gameObject.GetComponent<T>();
                if (match is not null)
                    return match;
            }
            return default;
        }

        public static GameObject Find(string name)
        {
            var path = name.TrimStart('/').Split('/');
            foreach (var root in SceneManager.LoadedRoots())
            {
                if (!root.activeInHierarchy || root.name != path[0])
                    continue;
                var hit = path.Length == 1 ? root.transform : root.transform.Find(string.Join("/", path.Skip(1)));
                if (hit && hit.gameObject.activeInHierarchy)
                    return hit.gameObject;
            }
            if (path.Length == 1)
                return FindObjectsOfType<GameObject>().FirstOrDefault(g => g.name == name);
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // The mesh is only named and has no vertices or triangles, unlike Unity's primitives,
            // which carry built-in geometry.
            go.AddComponent<MeshFilter>().mesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>().sharedMaterial = Material.Default;
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Quad:
                case PrimitiveType.Plane: go.AddComponent<MeshCollider>(); break;
                // Cylinder falls to this default and gets a box collider here, whereas Unity gives
                // its cylinder primitive a capsule collider.
                default: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }

        internal GameObject Clone(Transform parent)
        {
            var copy = new GameObject(name + "(Clone)") { tag = tag, layer = layer, active = active };
            copy.ownScene = SceneManager.GetActiveScene();
            copy.CopyFrom(this);
            if (parent)
                copy.transform.SetParent(parent, false);
            else
                copy.transform.SetPositionAndRotation(transform.position, transform.rotation);
            return copy;
        }

        private void CopyFrom(GameObject source)
        {
            if (source.ownTransform.GetType() != ownTransform.GetType())
                AddComponent(source.ownTransform.GetType());
            ownTransform.localPosition = source.ownTransform.localPosition;
            ownTransform.localRotation = source.ownTransform.localRotation;
            ownTransform.localScale = source.ownTransform.localScale;
            foreach (var component in source.components.Where(c => c is not Transform))
            {
                var copy = (Component)component.CloneRaw();
                Adopt(copy);
            }
            foreach (var child in source.ownTransform.Children.ToList())
            {
                var childCopy = new GameObject(child.name) { tag = child.gameObject.tag, layer = child.gameObject.layer, active = child.gameObject.active };
                childCopy.CopyFrom(child.gameObject);
                childCopy.transform.SetParent(ownTransform, false);
            }
        }

        internal override void DestroyNow()
        {
            if (destroyed)
                return;
            foreach (var child in ownTransform.Children.ToList())
                child.gameObject.DestroyNow();
            foreach (var component in components.ToList())
                component.DestroyNow();
            ownTransform.SetParent(null, false);
            base.DestroyNow();
        }
    }
}
