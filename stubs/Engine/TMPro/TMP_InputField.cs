// Stand-in for TextMesh Pro's TMP_InputField and TMP_Dropdown. An input field holds its text (shown through its
// text component), caret and colours, and is focused while the current EventSystem has it selected; a dropdown
// holds its caption text.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : Selectable
    {
        string _text = "";
        int _caret;

        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public Color caretColor { get; set; } = new Color(0.19607843f, 0.19607843f, 0.19607843f, 1f);
        public Color selectionColor { get; set; } = new Color(0.65882355f, 0.80784315f, 1f, 0.7529412f);

        public string text
        {
            get => _text;
            set
            {
                _text = value ?? "";
                _caret = Mathf.Min(_caret, _text.Length);
                if (textComponent != null) textComponent.text = _text;
            }
        }

        public int caretPosition
        {
            get => _caret;
            set => _caret = Mathf.Clamp(value, 0, _text.Length);
        }

        public bool isFocused => EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject;
    }

    public class TMP_Dropdown : Selectable
    {
        public class DropdownEvent : UnityEngine.Events.UnityEvent<int> { }

        // Replaced, never changed in place: a copy made by Instantiate keeps its own options, as in Unity.
        List<string> _options = new List<string>();
        int _value;
        public TMP_Text captionText { get; set; }
        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();

        public int value
        {
            get => _value;
            set { int old = _value; SetValueWithoutNotify(value); if (_value != old) onValueChanged.Invoke(_value); }
        }

        public void ClearOptions() => _options = new List<string>();
        public void AddOptions(List<string> options) => _options = new List<string>(_options.Concat(options));

        /// <summary>Selects the option and shows its text in the caption.</summary>
        public void SetValueWithoutNotify(int input)
        {
            _value = _options.Count == 0 ? 0 : Mathf.Clamp(input, 0, _options.Count - 1);
            if (captionText != null && _options.Count > 0) captionText.text = _options[_value];
        }
    }
}
