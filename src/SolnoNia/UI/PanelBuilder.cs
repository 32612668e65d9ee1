using System;
using UnityEngine;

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
        public Action<int> OnClick;
        public string InputPlaceholder;
        public int InputDefault;

        /// <summary>A section title.</summary>
        public bool Header;

        /// <summary>Called with the text typed into the row.</summary>
        public Action<string> OnText;
    }
}
