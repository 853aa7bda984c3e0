// Stand-in for the Unity engine (see README.md): TextMeshPro text components, which hold their text and report it to the host.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>A text; setting a different text reports it to the host (EngineHost.TextChanged), as the screen would show it.</summary>
    public abstract class TMP_Text : Graphic
    {
        private string _text = "";

        public virtual string text
        {
            get { return _text; }
            set
            {
                if (_text == value)
                {
                    return;
                }
                _text = value;
                // The object's name goes with the text, so the host can tell which label changed.
                EngineHost.RaiseTextChanged(gameObject, value ?? "");
            }
        }
    }

    /// <summary>A text on a UI canvas.</summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public class TextMeshProUGUI : TMP_Text
    {
    }

    /// <summary>A text in the 3D world.</summary>
    public class TextMeshPro : TMP_Text
    {
    }
}
