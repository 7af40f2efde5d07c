// Stand-in for the game's engine (Unity): the transform hierarchy with local and world position, rotation and scale.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum Space { World, Self }

    public class Transform : Component
    {
        private readonly List<Transform> children = new();
        private Transform parentTransform;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        internal IReadOnlyList<Transform> Children => children;

        internal virtual void TakeOver(Transform old)
        {
            localPosition = old.localPosition;
            localRotation = old.localRotation;
            localScale = old.localScale;
            foreach (var child in old.children.ToList())
                child.SetParent(this, false);
            var oldParent = old.parentTransform;
            if (oldParent is not null)
            {
                var index = oldParent.children.IndexOf(old);
                oldParent.children[index] = this;
                parentTransform = oldParent;
                old.parentTransform = null;
            }
        }

        public Transform parent
        {
            get => parentTransform;
            set => SetParent(value, true);
        }

        public Transform root => parentTransform is null ? this : parentTransform.root;
        public int childCount => children.Count;

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (newParent is not null && newParent.destroyed)
                newParent = null;
            var worldPosition = position;
            var worldRotation = rotation;
            var worldScale = lossyScale;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (!worldPositionStays)
                return;
            position = worldPosition;
            rotation = worldRotation;
            var parentScale = newParent?.lossyScale ?? Vector3.one;
            localScale = new Vector3(Divide(worldScale.x, parentScale.x), Divide(worldScale.y, parentScale.y), Divide(worldScale.z, parentScale.z));
        }

        private static float Divide(float value, float by) => by == 0f ? value : value / by;

        public Vector3 position
        {
            get => parentTransform is null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform is null ? value : parentTransform.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentTransform is null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform is null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        public Vector3 localEulerAngles
        {
            get => localRotation.eulerAngles;
            set => localRotation = Quaternion.Euler(value);
        }

        /// <summary>
        /// The parents' scales are multiplied axis by axis here, ignoring their rotations, unlike
        /// Unity, whose lossyScale also reflects rotated, non-uniformly scaled parents.
        /// </summary>
        public Vector3 lossyScale
        {
            get
            {
                var parentScale = parentTransform?.lossyScale ?? Vector3.one;
                return Vector3.Scale(parentScale, localScale);
            }
        }

        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = Quaternion.LookRotation(value);
        }

        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 point)
        {
            var world = localRotation * Vector3.Scale(localScale, point) + localPosition;
            return parentTransform is null ? world : parentTransform.TransformPoint(world);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var local = parentTransform is null ? point : parentTransform.InverseTransformPoint(point);
            var unrotated = Quaternion.Inverse(localRotation) * (local - localPosition);
            return new Vector3(Divide(unrotated.x, localScale.x), Divide(unrotated.y, localScale.y), Divide(unrotated.z, localScale.z));
        }

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        public void SetPositionAndRotation(Vector3 newPosition, Quaternion newRotation)
        {
            position = newPosition;
            rotation = newRotation;
        }

        public void LookAt(Vector3 worldPosition)
        {
            var direction = worldPosition - position;
            if (direction.sqrMagnitude > 0f)
                rotation = Quaternion.LookRotation(direction);
        }

        public void LookAt(Transform target) => LookAt(target.position);

        public void Rotate(Vector3 eulers) => Rotate(eulers, Space.Self);

        public void Rotate(Vector3 eulers, Space relativeTo)
        {
            var delta = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self)
                localRotation = localRotation * delta;
            else
                rotation = delta * rotation;
        }

        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));

        public void Translate(Vector3 translation) => position += rotation * translation;

        /// <summary>
        /// An index out of range throws the list's ArgumentOutOfRangeException here, unlike Unity,
        /// which throws a UnityException.
        /// </summary>
        public Transform GetChild(int index) => children[index];

        /// <summary>
        /// A root object always gives 0 here, unlike Unity, which gives its index among the scene's
        /// root objects.
        /// </summary>
        public int GetSiblingIndex() => parentTransform?.children.IndexOf(this) ?? 0;

        /// <summary>
        /// A root object is left as it is here, by this and by SetAsFirstSibling, unlike Unity,
        /// which moves it within the scene's root order.
        /// </summary>
        public void SetAsLastSibling()
        {
            if (parentTransform is null)
                return;
            parentTransform.children.Remove(this);
            parentTransform.children.Add(this);
        }

        public void SetAsFirstSibling()
        {
            if (parentTransform is null)
                return;
            parentTransform.children.Remove(this);
            parentTransform.children.Insert(0, this);
        }

        public bool IsChildOf(Transform other)
        {
            for (var t = this; t is not null; t = t.parentTransform)
                if (t == other)
                    return true;
            return false;
        }

        /// <summary>Finds a child by name, or a descendant by a slash path of names.</summary>
        public Transform Find(string path)
        {
            var current = this;
            foreach (var part in path.Split('/'))
            {
                current = current.children.FirstOrDefault(c => c && c.name == part);
                if (current is null)
                    return null;
            }
            return current;
        }
    }
}
