// Stand-in for the game's engine (Unity): uGUI (Canvas, RectTransform, Text, Image, Button…) as components that hold their values.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public enum HorizontalWrapMode { Wrap, Overflow }

    public enum VerticalWrapMode { Truncate, Overflow }

    /// <summary>
    /// Sprite here has only Object's own members, unlike Unity's, which has a texture, a rect and a
    /// pivot.
    /// </summary>
    public sealed class Sprite : Object
    {
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public bool pixelPerfect { get; set; }
    }

    /// <summary>
    /// A transform laid out in its parent's rect: the anchors are fractions of the parent rect, the pivot a fraction of
    /// its own; anchoredPosition is the pivot's offset from the anchors' point, kept in step with localPosition.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        private Vector2 min = new(0.5f, 0.5f);
        private Vector2 max = new(0.5f, 0.5f);
        private Vector2 ownPivot = new(0.5f, 0.5f);

        public Vector2 sizeDelta { get; set; } = new(100f, 100f);

        public Vector2 anchorMin
        {
            get => min;
            set => KeepingPosition(() => min = value);
        }

        public Vector2 anchorMax
        {
            get => max;
            set => KeepingPosition(() => max = value);
        }

        public Vector2 pivot
        {
            get => ownPivot;
            set => KeepingPosition(() => ownPivot = value);
        }

        public Vector2 anchoredPosition
        {
            get => (Vector2)localPosition - AnchorPoint();
            set
            {
                var point = AnchorPoint() + value;
                localPosition = new Vector3(point.x, point.y, localPosition.z);
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Scale(sizeDelta, pivot);
            set
            {
                var change = value - offsetMin;
                sizeDelta -= change;
                anchoredPosition += Scale(change, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var change = value - offsetMax;
                sizeDelta += change;
                anchoredPosition += Scale(change, pivot);
            }
        }

        /// <summary>The rect in its own local space, the pivot at the origin.</summary>
        public Rect rect
        {
            get
            {
                var size = sizeDelta + Scale(max - min, ParentRect().size);
                return new Rect(-size.x * ownPivot.x, -size.y * ownPivot.y, size.x, size.y);
            }
        }

        private Rect ParentRect() => parent is RectTransform rectParent ? rectParent.rect : default;

        /// <summary>The point in the parent's local space that the anchors and the pivot give.</summary>
        private Vector2 AnchorPoint()
        {
            var parentRect = ParentRect();
            var fraction = new Vector2(min.x + (max.x - min.x) * ownPivot.x, min.y + (max.y - min.y) * ownPivot.y);
            return parentRect.position + Scale(fraction, parentRect.size);
        }

        private void KeepingPosition(System.Action change)
        {
            var kept = anchoredPosition;
            change();
            anchoredPosition = kept;
        }

        private static Vector2 Scale(Vector2 a, Vector2 b) => new(a.x * b.x, a.y * b.y);
    }
}

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public Material material { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
    }

    public sealed class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }

        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }

        public Sprite sprite { get; set; }
        public Sprite overrideSprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public bool fillCenter { get; set; } = true;
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        /// <summary>
        /// Any value is stored as given here, unlike Unity, which clamps fillAmount to the range 0
        /// to 1.
        /// </summary>
        public float fillAmount { get; set; } = 1f;
        public bool fillClockwise { get; set; } = true;
        public int fillOrigin { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public sealed class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }

    public sealed class Text : Graphic
    {
        public string text { get; set; } = string.Empty;
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
    }

    /// <summary>How a selectable looks in its states; the stand-in only carries it from one selectable to another.</summary>
    public struct ColorBlock
    {
    }

    public struct SpriteState
    {
    }

    public struct Navigation
    {
    }

    public sealed class AnimationTriggers
    {
    }

    public class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }

        /// <summary>
        /// Changing interactable here only stores the value, unlike Unity, where it also runs the
        /// selectable's colour or sprite transition on its target graphic.
        /// </summary>
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; }
        public SpriteState spriteState { get; set; }
        public AnimationTriggers animationTriggers { get; set; } = new();
        public Navigation navigation { get; set; }
    }

    public sealed class Button : Selectable
    {
        public sealed class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new();
    }

    /// <summary>
    /// Only these two values are kept here; Unity's CanvasScaler also has a scale mode and a
    /// reference resolution and sets the canvas scale factor from them.
    /// </summary>
    public sealed class CanvasScaler : UIBehaviour
    {
        public float dynamicPixelsPerUnit { get; set; } = 1f;
        public float referencePixelsPerUnit { get; set; } = 100f;
    }

    public sealed class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
    }
}
