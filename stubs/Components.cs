// Stand-in for the Unity engine: Transform, RectTransform and the one overlay-canvas geometry, Canvas, CanvasGroup, Camera.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// A plain Transform sits at its parent's pivot; only its scale applies.
    public class Transform : Component
    {
        [NonSerialized] internal Transform parentTransform;
        [NonSerialized] internal List<Transform> children = new List<Transform>();
        public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);

        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        /// Direct children only, by name.
        public Transform Find(string name)
        {
            // A name containing '/' is compared whole here, so a path finds nothing unless a child
            // bears that exact name, unlike Unity, which walks '/'-separated paths down the
            // hierarchy.
            foreach (Transform child in children)
            {
                if (child.owner.name == name)
                {
                    return child;
                }
            }

            return null;
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform current = this; (object)current != null; current = current.parentTransform)
            {
                if (ReferenceEquals(current, parent))
                {
                    return true;
                }
            }

            return false;
        }

        /// Local values are always kept (worldPositionStays is ignored).
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (!IsAlive(parent))
            {
                parent = null;
            }

            if (ReferenceEquals(parent, parentTransform))
            {
                return;
            }

            bool wasActive = owner.activeInHierarchy;
            EnginePlayer.Detach(owner);

            if (parent != null)
            {
                parentTransform = parent;
                parent.children.Add(this);
            }
            else
            {
                EnginePlayer.AddRoot(owner);
            }

            bool isActive = owner.activeInHierarchy;

            if (wasActive != isActive)
            {
                EnginePlayer.ActiveChanged(owner, isActive);
            }
        }

        public void SetSiblingIndex(int index)
        {
            List<Transform> siblings = (object)parentTransform != null ? parentTransform.children : null;

            if (siblings == null)
            {
                EnginePlayer.MoveRoot(owner, index);
                return;
            }

            siblings.Remove(this);
            siblings.Insert(Math.Max(0, Math.Min(index, siblings.Count)), this);
        }

        /// <summary>
        /// Only position and scale are applied here; Unity's TransformPoint also applies the
        /// transform's rotation, which these transforms lack.
        /// </summary>
        public Vector3 TransformPoint(Vector3 position)
        {
            Vector2 local = LocalPosition();
            Vector3 inParent = new Vector3(
                local.x + position.x * localScale.x,
                local.y + position.y * localScale.y,
                position.z * localScale.z);

            return (object)parentTransform != null ? parentTransform.TransformPoint(inParent) : inParent;
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 inParent = (object)parentTransform != null ? parentTransform.InverseTransformPoint(position) : position;
            Vector2 local = LocalPosition();

            return new Vector3(
                Divide(inParent.x - local.x, localScale.x),
                Divide(inParent.y - local.y, localScale.y),
                Divide(inParent.z, localScale.z));
        }

        private static float Divide(float value, float by) => by == 0f ? 0f : value / by;

        /// Where this transform's origin (its pivot) sits in its parent's space.
        internal virtual Vector2 LocalPosition() => Vector2.zero;
    }

    /// Geometry: rect size from the parent's rect, anchors and sizeDelta; a root canvas is the screen.
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 anchoredPosition { get; set; }

        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        public Rect rect
        {
            get
            {
                Vector2 size = Size();
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        private bool IsRootCanvas() => !(parentTransform is RectTransform) && owner.GetComponent<Canvas>() != null;

        private Vector2 Size()
        {
            if (parentTransform is RectTransform parentRect)
            {
                Vector2 parentSize = parentRect.Size();
                return new Vector2(
                    parentSize.x * (anchorMax.x - anchorMin.x) + sizeDelta.x,
                    parentSize.y * (anchorMax.y - anchorMin.y) + sizeDelta.y);
            }

            return IsRootCanvas() ? EnginePlayer.ScreenSize : sizeDelta;
        }

        internal override Vector2 LocalPosition()
        {
            if (parentTransform is RectTransform parentRect)
            {
                Rect area = parentRect.rect;
                float referenceX = area.x + area.width * Mathf.Lerp(anchorMin.x, anchorMax.x, pivot.x);
                float referenceY = area.y + area.height * Mathf.Lerp(anchorMin.y, anchorMax.y, pivot.y);
                return new Vector2(referenceX + anchoredPosition.x, referenceY + anchoredPosition.y);
            }

            if (IsRootCanvas())
            {
                Vector2 screen = EnginePlayer.ScreenSize;
                return new Vector2(screen.x * 0.5f, screen.y * 0.5f);
            }

            // A plain Transform parent (or none) is a zero-size rect at 0.
            return anchoredPosition;
        }
    }

    public enum RenderMode
    {
        /// <summary>
        /// The only render mode here; Unity also has ScreenSpaceCamera and WorldSpace.
        /// </summary>
        ScreenSpaceOverlay = 0
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;

        public Camera worldCamera { get; set; }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;

        public bool interactable { get; set; } = true;

        public bool blocksRaycasts { get; set; } = true;
    }

    /// <summary>
    /// An empty class here, unlike Unity's Camera; it only serves as the argument type that
    /// RectTransformUtility ignores.
    /// </summary>
    public sealed class Camera : Behaviour
    {
    }

    /// With an overlay canvas, screen space is world space, so the camera is not used.
    public static class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = rect.InverseTransformPoint(screenPoint);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            return rect.rect.Contains(rect.InverseTransformPoint(screenPoint));
        }
    }
}
