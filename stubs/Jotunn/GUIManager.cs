// Stand-in for Jotunn's GUIManager (Jotunn can't be had here): the two custom GUI roots, input blocking,
// Valheim's colours and fonts, and the Create* helpers the plugin builds its windows with, made of plain
// UnityEngine.UI components.
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    public class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();

        public static GameObject CustomGUIFront { get; private set; }
        public static GameObject CustomGUIBack { get; private set; }

        /// <summary>Stand-in only: what the last BlockInput call asked for.</summary>
        public static bool InputBlocked { get; private set; }

        public Color ValheimOrange = new Color(1f, 0.631f, 0.235f, 1f);
        public Color ValheimBeige = new Color(1f, 0.889f, 0.7f, 1f);
        /// <summary>
        /// A bare font with only a name, not the game's loaded font as Jotunn gives.
        /// </summary>
        public Font AveriaSerifBold = new Font { name = "AveriaSerifLibre-Bold" };

        /// <summary>Stand-in only: makes fresh GUI roots for a new world (the host calls it after Frame.Reset).</summary>
        public static void Init()
        {
            if (CustomGUIBack != null) Object.DestroyImmediate(CustomGUIBack);
            if (CustomGUIFront != null) Object.DestroyImmediate(CustomGUIFront);
            CustomGUIBack = Root("CustomGUIBack");
            CustomGUIFront = Root("CustomGUIFront");
            InputBlocked = false;
        }

        private static GameObject Root(string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            return go;
        }

        /// <summary>
        /// This stub only records the flag, while Jotunn's version keeps the player's input from
        /// reaching the game while it is set.
        /// </summary>
        public static void BlockInput(bool state) => InputBlocked = state;

        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height,
            bool addContentSizeFitter)
        {
            // The outline and the size fitter only change how the text is drawn; there is no drawing here.
            var go = Element("Text", parent, anchorMin, anchorMax, position, width, height);
            var t = go.AddComponent<Text>();
            t.font = font;
            t.fontSize = fontSize;
            t.color = color;
            t.text = text;
            return go;
        }

        /// <summary>
        /// draggable is ignored in this stub, whereas Jotunn gives a draggable panel a handler so
        /// it can be moved with the mouse.
        /// </summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width = 0f, float height = 0f, bool draggable = true)
        {
            var go = Element("Woodpanel", parent, anchorMin, anchorMax, position, width, height);
            go.AddComponent<Image>().sprite = new Sprite { name = "woodpanel_trophys" };
            return go;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width = 150f, float height = 40f)
        {
            var go = Element("Button", parent, anchorMin, anchorMax, position, width, height);
            var button = go.AddComponent<Button>();
            button.targetGraphic = go.AddComponent<Image>();
            var label = CreateText(text, go.transform, Vector2.zero, Vector2.one, Vector2.zero, AveriaSerifBold, 16,
                ValheimOrange, true, Color.black, 0f, 0f, false);
            label.GetComponent<Text>().alignment = TextAnchor.MiddleCenter;
            return go;
        }

        public GameObject CreateInputField(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            InputField.ContentType contentType = InputField.ContentType.Standard, string placeholderText = "",
            int fontSize = 16, float width = 0f, float height = 0f)
        {
            var go = Element("InputField", parent, anchorMin, anchorMax, position, width, height);
            var field = go.AddComponent<InputField>();
            field.targetGraphic = go.AddComponent<Image>();
            var placeholder = CreateText(placeholderText, go.transform, Vector2.zero, Vector2.one, Vector2.zero,
                AveriaSerifBold, fontSize, Color.grey, false, Color.black, 0f, 0f, false);
            placeholder.name = "Placeholder";
            var text = CreateText("", go.transform, Vector2.zero, Vector2.one, Vector2.zero,
                AveriaSerifBold, fontSize, Color.white, false, Color.black, 0f, 0f, false);
            field.placeholder = placeholder.GetComponent<Text>();
            field.textComponent = text.GetComponent<Text>();
            field.contentType = contentType;
            return go;
        }

        private static GameObject Element(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax,
            Vector2 position, float width, float height)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.anchoredPosition = position;
            rt.sizeDelta = new Vector2(width, height);
            return go;
        }
    }
}
