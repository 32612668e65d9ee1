/*
 * Turns pixel layouts measured from a window's top-left corner into Unity UI objects. Rect anchors
 * plain objects at that corner, while Center converts the same coordinates for Jotunn's Create*
 * calls. A list's Content grows by one RowHeight each time NewRow adds a line, so rows stack in
 * call order and the scroll range follows. AddRow, AddTextRow and AddFieldsRow lay out labels,
 * inputs and buttons inside one 40-pixel line. Row's fields decide which parts AddRow draws.
 */
using System;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace SolnoNia.UI
{
    /// <summary>
    /// One row of a scrollable list, drawn by <see cref="PanelBuilder" />.
    /// </summary>
    internal class Row
    {
        public Sprite Icon;
        public string Label;
        public string ButtonText;
        /// <summary>
        /// Receives the whole number typed in the row's field, or 0 when there is no field or it
        /// holds no integer.
        /// </summary>
        public Action<int> OnClick;
        /// <summary>
        /// Non-null asks AddRow for an input field even without OnText; its value is the
        /// placeholder.
        /// </summary>
        public string InputPlaceholder;
        /// <summary>
        /// The field's starting number; 0 leaves the field empty.
        /// </summary>
        public int InputDefault;

        /// <summary>A section title.</summary>
        public bool Header;

        /// <summary>Called with the text typed into the row.</summary>
        public Action<string> OnText;
    }

    /// <summary>
    /// Builds the plugin's windows with Jotunn's GUIManager: a wood panel in the middle of the screen,
    /// labels and buttons placed from its top-left corner, and scrolling lists of <see cref="Row" />s
    /// stacked downward, each row one GameObject holding its icon, label, fields and button.
    /// </summary>
    internal static class PanelBuilder
    {
        private const float RowHeight = 40f;
        private const float ButtonWidth = 120f;
        /// <summary>
        /// Anchor and pivot (0, 1), the parent's top-left corner.
        /// </summary>
        private static readonly Vector2 TopLeft = new Vector2(0f, 1f);

        /// <summary>
        /// A panel centred on the front GUI canvas. Callers check that CustomGUIFront exists first.
        /// </summary>
        public static GameObject Window(float width, float height)
        {
            var middle = new Vector2(0.5f, 0.5f);
            return GUIManager.Instance.CreateWoodpanel(GUIManager.CustomGUIFront.transform, middle, middle, Vector2.zero,
                width, height, false);
        }

        public static Text Label(Transform parent, string text, float x, float y, float width, float height,
            int fontSize, Color color, TextAnchor anchor)
        {
            var label = GUIManager.Instance.CreateText(text, parent, TopLeft, TopLeft, Center(x, y, width, height),
                GUIManager.Instance.AveriaSerifBold, fontSize, color, true, Color.black, width, height, false).GetComponent<Text>();
            label.alignment = anchor;
            return label;
        }

        public static Button Button(Transform parent, string text, float x, float y, float width, float height, Action onClick)
        {
            var button = GUIManager.Instance.CreateButton(text, parent, TopLeft, TopLeft, Center(x, y, width, height),
                width, height).GetComponent<Button>();
            // Wrapping the call makes a null onClick harmless.
            button.onClick.AddListener(() => onClick?.Invoke());
            return button;
        }

        /// <summary>
        /// Content is anchored across the top with zero height and grows as rows are added.
        /// rowWidth is 10 less than the list.
        /// </summary>
        public static RectTransform ScrollList(Transform parent, float x, float y, float width, float height, out float rowWidth)
        {
            var view = Rect("ScrollList", parent, x, y, width, height, typeof(Image), typeof(RectMask2D), typeof(ScrollRect));
            view.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.3f);

            var content = Rect("Content", view.transform, 0f, 0f, 0f, 0f);
            content.anchorMax = Vector2.one;

            var scroll = view.GetComponent<ScrollRect>();
            // The list is its own viewport, so its RectMask2D clips rows scrolled out of view.
            scroll.viewport = view;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.vertical = true;
            rowWidth = width - 10f;
            return content;
        }

        public static void AddRow(RectTransform content, float width, Row row)
        {
            Transform line = NewRow(content, width);
            float x = 4f;
            if (row.Icon != null)
            {
                Rect("Icon", line, x, 4f, 32f, 32f, typeof(Image)).GetComponent<Image>().sprite = row.Icon;
                x += 40f;
            }

            // Layout runs right to left. With width 790 and a button, buttonX = 666. An OnText
            // field is 395 wide at fieldX = 263; any other field is 110 wide at fieldX = 548. The
            // label fills what is left of the row.
            bool hasField = row.InputPlaceholder != null || row.OnText != null;
            float fieldWidth = row.OnText != null ? width * 0.5f : 110f;
            float buttonX = width - (row.ButtonText != null ? ButtonWidth + 4f : 0f);
            float fieldX = buttonX - (hasField ? fieldWidth + 8f : 0f);
            Label(line, row.Label ?? "", x, 0f, fieldX - x - 4f, RowHeight, row.Header ? 20 : 16,
                row.Header ? GUIManager.Instance.ValheimOrange : Color.white, TextAnchor.MiddleLeft);

            InputField input = null;
            if (hasField)
            {
                input = Field(line, fieldX, fieldWidth, row.InputPlaceholder ?? "", row.InputDefault != 0 ? row.InputDefault.ToString() : "");
                if (row.OnText != null) input.onValueChanged.AddListener(text => row.OnText(text));
            }
            if (row.ButtonText != null)
            {
                // Parses the field when clicked, using the input captured above.
                Button(line, row.ButtonText, buttonX, 4f, ButtonWidth, RowHeight - 8f,
                    () => row.OnClick?.Invoke(input != null && int.TryParse(input.text.Trim(), out int n) ? n : 0));
            }
        }

        /// <summary>
        /// The label takes 45% of the row: at 790 the field starts at 355.5 and is 430.5 wide.
        /// </summary>
        public static InputField AddTextRow(RectTransform content, float width, string label, string value)
        {
            Transform line = NewRow(content, width);
            float labelWidth = width * 0.45f;
            Label(line, label, 4f, 0f, labelWidth - 8f, RowHeight, 16, GUIManager.Instance.ValheimBeige, TextAnchor.MiddleLeft);
            return Field(line, labelWidth, width - labelWidth - 4f, "", value);
        }

        /// <summary>
        /// The fields share the width left of the button equally: three fields in 790 get (790 -
        /// 128) / 3 each.
        /// </summary>
        public static InputField[] AddFieldsRow(RectTransform content, float width, string[] values, string buttonText, Action onClick)
        {
            Transform line = NewRow(content, width);
            float each = (width - ButtonWidth - 8f) / values.Length;
            var fields = new InputField[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                fields[i] = Field(line, 4f + i * each, each - 4f, "", values[i]);
            }
            Button(line, buttonText, width - ButtonWidth - 4f, 4f, ButtonWidth, RowHeight - 8f, onClick);
            return fields;
        }

        // The next row of a list, below the ones already there.
        private static Transform NewRow(RectTransform content, float width)
        {
            // The new row goes at the current Content height, so the third row sits at y = 80.
            RectTransform row = Rect("Row", content, 0f, content.sizeDelta.y, width, RowHeight);
            content.sizeDelta += new Vector2(0f, RowHeight);
            return row;
        }

        private static InputField Field(Transform row, float x, float width, string placeholder, string value)
        {
            var field = GUIManager.Instance.CreateInputField(row, TopLeft, TopLeft, Center(x, 4f, width, RowHeight - 8f),
                InputField.ContentType.Standard, placeholder, 16, width, RowHeight - 8f).GetComponent<InputField>();
            field.text = value ?? "";
            return field;
        }

        // A plain UI object whose top-left corner sits at (x, y) from its parent's top-left corner.
        private static RectTransform Rect(string name, Transform parent, float x, float y, float width, float height,
            params Type[] components)
        {
            var go = new GameObject(name, typeof(RectTransform));
            foreach (Type type in components) go.AddComponent(type);
            var rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = rect.pivot = TopLeft;
            // y is negated because UI y grows upwards.
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
            return rect;
        }

        // Jotunn's Create* place an element by its centre.
        private static Vector2 Center(float x, float y, float width, float height)
        {
            // Jotunn's Create* calls place an element by its centre, so for x 20, y 18, size 150
            // by 38 this gives (95, -37).
            return new Vector2(x + width / 2f, -y - height / 2f);
        }
    }
}
