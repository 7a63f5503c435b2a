// Stands in for Unity's UI: UnityEngine.UI widgets as plain state, GridLayoutGroup, Canvas.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public sealed class Canvas : Behaviour
    {
        [SerializeField] private bool m_OverrideSorting;
        [SerializeField] private int m_SortingOrder;
        public bool overrideSorting { get => m_OverrideSorting; set => m_OverrideSorting = value; }
        public int sortingOrder { get => m_SortingOrder; set => m_SortingOrder = value; }
    }
}

namespace UnityEngine.UI
{
    public enum VerticalWrapMode { Truncate, Overflow }

    public class Graphic : MonoBehaviour
    {
        [SerializeField] private Color m_Color = Color.white;
        public virtual Color color { get => m_Color; set => m_Color = value; }
    }

    public class Text : Graphic
    {
        [SerializeField] private string m_Text = "";
        [SerializeField] private TextAnchor m_Alignment;
        [SerializeField] private VerticalWrapMode m_VerticalOverflow;
        public string text { get => m_Text; set => m_Text = value ?? ""; }
        public TextAnchor alignment { get => m_Alignment; set => m_Alignment = value; }
        public VerticalWrapMode verticalOverflow { get => m_VerticalOverflow; set => m_VerticalOverflow = value; }
    }

    public class Image : Graphic
    {
        [SerializeField] private Sprite m_Sprite;
        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
    }

    public class RawImage : Graphic
    {
        [SerializeField] private Texture m_Texture;
        public Texture texture { get => m_Texture; set => m_Texture = value; }
    }

    public class Selectable : MonoBehaviour
    {
        [SerializeField] private bool m_Interactable = true;
        public bool interactable { get => m_Interactable; set => m_Interactable = value; }
    }

    public class Button : Selectable { }

    public class Toggle : Selectable
    {
        [SerializeField] private bool m_IsOn;
        public bool isOn { get => m_IsOn; set => m_IsOn = value; }
    }

    // Lays its active children out in rows of cellSize + spacing, centred on its rect, as Unity's layout pass does.
    public class GridLayoutGroup : MonoBehaviour
    {
        [SerializeField] private Vector2 m_CellSize = new Vector2(100, 100);
        [SerializeField] private Vector2 m_Spacing;
        public Vector2 cellSize { get => m_CellSize; set => m_CellSize = value; }
        public Vector2 spacing { get => m_Spacing; set => m_Spacing = value; }

        /// <summary>
        /// Runs only when the host calls it; Unity's grid also applies padding, start corner, start
        /// axis, constraint and child alignment, and none of these are read here.
        /// </summary>
        internal void Layout()
        {
            if (!(transform is RectTransform self)) return;
            RectTransform[] children = self.m_children.OfType<RectTransform>().Where(c => c.gameObject.activeSelf).ToArray();
            if (children.Length == 0) return;
            Rect r = self.rect;
            int perRow = Math.Max(1, (int)Math.Floor((r.width + m_Spacing.x + 0.001f) / (m_CellSize.x + m_Spacing.x)));
            int cols = Math.Min(perRow, children.Length), rows = (children.Length + perRow - 1) / perRow;
            float usedW = cols * m_CellSize.x + (cols - 1) * m_Spacing.x, usedH = rows * m_CellSize.y + (rows - 1) * m_Spacing.y;
            float left = r.xMin + (r.width - usedW) / 2, top = r.yMax - (r.height - usedH) / 2;
            for (int i = 0; i < children.Length; i++)
            {
                RectTransform c = children[i];
                int col = i % perRow, row = i / perRow;
                c.sizeDelta = m_CellSize;
                c.localPosition = new Vector3(
                    left + col * (m_CellSize.x + m_Spacing.x) + m_CellSize.x * c.pivot.x,
                    top - row * (m_CellSize.y + m_Spacing.y) - m_CellSize.y * (1 - c.pivot.y),
                    c.localPosition.z);
            }
        }
    }
}
