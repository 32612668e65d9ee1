// The game host's eyes and hands on the plugin's windows (there is no screen): prints what is open under
// Jotunn's GUI roots, clicks buttons and types into fields the way a player would.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace GameHost
{
    public static class Screen
    {
        private static readonly Regex Tags = new Regex("</?(color|b|i|size)(=[^>]*)?>");

        /// <summary>Every open window, one line per row of its elements: texts as they are, {field values},
        /// [buttons]; then the quest tracker. Empty when nothing is open.</summary>
        public static string Show()
        {
            var sb = new StringBuilder();
            foreach (var root in new[] { GUIManager.CustomGUIFront, GUIManager.CustomGUIBack })
            {
                if (root == null) continue;
                foreach (Transform window in root.transform)
                {
                    if (!window.gameObject.activeSelf) continue;
                    var lines = new List<string>();
                    string line = null;
                    Transform lineParent = null;
                    float lineTop = 0f;
                    var parts = IsPart(window) ? new[] { (window, (Transform)null) } : Parts(window, true);
                    foreach (var (part, row) in parts)
                    {
                        if (row != null)
                        {
                            Flush(lines, ref line, "  ");
                            string text = string.Join("  ", Parts(row, false).Select(p => Describe(p.part)).Where(d => d.Length > 0));
                            if (text.Length > 0) lines.Add("    " + text.Replace("\n", "\n      "));
                            continue;
                        }
                        string d = Describe(part);
                        if (d.Length == 0) continue;
                        float top = Top(part);
                        if (line != null && part.parent == lineParent && Mathf.Abs(top - lineTop) < 1f)
                        {
                            line += "  " + d;
                            continue;
                        }
                        Flush(lines, ref line, "  ");
                        line = d;
                        lineParent = part.parent;
                        lineTop = top;
                    }
                    Flush(lines, ref line, "  ");
                    if (lines.Count == 0) continue;
                    sb.AppendLine("[" + window.name + "]");
                    foreach (string l in lines) sb.AppendLine(l);
                }
            }
            return sb.ToString().TrimEnd();
        }

        /// <summary>Presses the first active button whose label is <paramref name="buttonText" /> (or failing
        /// that contains it), in the row that also shows <paramref name="rowText" /> when given.</summary>
        public static bool Click(string buttonText, string rowText = null)
        {
            var hit = Front<Button>()
                .Where(b => b.interactable)
                .Select(b => (button: b, label: Plain(b.GetComponentInChildren<Text>()?.text)))
                .Where(x => Has(x.label, buttonText))
                .Where(x => rowText == null || RowTexts(x.button.transform.parent, x.button.transform).Any(t => Has(t, rowText)))
                .OrderBy(x => Same(x.label, buttonText) ? 0 : 1)
                .FirstOrDefault();
            if (hit.button == null) return false;
            hit.button.onClick.Invoke();
            return true;
        }

        /// <summary>Types <paramref name="value" /> into the field of the row whose label contains
        /// <paramref name="rowText" /> (or, in a row of fields only, into the field holding that text). In a row
        /// of several fields, "a | b | c" fills them in order.</summary>
        public static bool Type(string rowText, string value)
        {
            var hit = Front<InputField>()
                .Where(f => f.interactable)
                .Select(f => (field: f, score: Score(f, rowText)))
                .Where(x => x.score < 4)
                .OrderBy(x => x.score)
                .FirstOrDefault();
            if (hit.field == null) return false;
            var all = hit.field.transform.parent.GetComponentsInChildren<InputField>();
            string[] parts = value.Split('|');
            if (all.Length > 1 && parts.Length > 1)
            {
                for (int i = 0; i < all.Length && i < parts.Length; i++) Enter(all[i], parts[i].Trim());
            }
            else
            {
                Enter(hit.field, value);
            }
            return true;
        }

        private static void Enter(InputField field, string value)
        {
            field.text = value;
            field.onEndEdit.Invoke(field.text);
        }

        // 0 = the row's label is the text, 1 = contains it, 2 = the field holds the text, 3 = contains it, 4 = no.
        private static int Score(InputField field, string rowText)
        {
            var labels = Parts(field.transform.parent, false).Select(p => p.part.GetComponent<Text>())
                .Where(t => t != null).Select(t => Plain(t.text)).ToList();
            if (labels.Any(l => Same(l, rowText))) return 0;
            if (labels.Any(l => Has(l, rowText))) return 1;
            if (Same(field.text, rowText)) return 2;
            return Has(field.text, rowText) ? 3 : 4;
        }

        // The texts of a button's row other than its own label: labels and what the fields hold (not the rows
        // of a list beside it).
        private static IEnumerable<string> RowTexts(Transform row, Transform except)
        {
            return Parts(row, true).Where(p => p.part != null && p.part != except).Select(p => Describe(p.part));
        }

        private static IEnumerable<T> Front<T>()
        {
            return GUIManager.CustomGUIFront == null ? Enumerable.Empty<T>() : GUIManager.CustomGUIFront.GetComponentsInChildren<T>();
        }

        // The elements under t in tree order: a text, a field or a button (not looked into), or, with rows,
        // each row of a scrolling list.
        private static IEnumerable<(Transform part, Transform row)> Parts(Transform t, bool rows)
        {
            foreach (Transform child in t)
            {
                if (!child.gameObject.activeSelf) continue;
                var scroll = child.GetComponent<ScrollRect>();
                if (rows && scroll != null && scroll.content != null)
                {
                    foreach (Transform row in scroll.content)
                        if (row.gameObject.activeSelf) yield return (null, row);
                    continue;
                }
                if (IsPart(child))
                {
                    yield return (child, null);
                    continue;
                }
                foreach (var p in Parts(child, rows)) yield return p;
            }
        }

        private static bool IsPart(Transform t)
        {
            return t.GetComponent<Button>() != null || t.GetComponent<InputField>() != null || t.GetComponent<Text>() != null;
        }

        private static string Describe(Transform part)
        {
            var field = part.GetComponent<InputField>();
            if (field != null)
            {
                string placeholder = field.text.Length == 0 ? Plain((field.placeholder as Text)?.text) : "";
                return "{" + (placeholder.Length > 0 ? "(" + placeholder + ")" : field.text) + "}";
            }
            var button = part.GetComponent<Button>();
            if (button != null) return "[" + Plain(button.GetComponentInChildren<Text>()?.text) + "]";
            return Plain(part.GetComponent<Text>()?.text);
        }

        private static void Flush(List<string> lines, ref string line, string indent)
        {
            if (line != null) lines.Add(indent + line.Replace("\n", "\n" + indent + "  "));
            line = null;
        }

        // The top edge of an element, to put elements placed at the same height on one line.
        private static float Top(Transform t)
        {
            return t is RectTransform r ? r.anchoredPosition.y + r.sizeDelta.y * (1f - r.pivot.y) : 0f;
        }

        private static string Plain(string text) => Tags.Replace(text ?? "", "").Trim();
        private static bool Has(string text, string part) => (text ?? "").IndexOf(part.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
        private static bool Same(string text, string other) => string.Equals((text ?? "").Trim(), other.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
