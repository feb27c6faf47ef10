// Stand-in for the game's UI controls built on UI Toolkit elements: its button, dropdown, text,
// image, gradient and binding root. The game's reaction to a click or a selection is the runner's
// world's part: it registers click callbacks on buttons and listens to a dropdown's Selected.
using UnityEngine;
using UnityEngine.UIElements;

namespace SI.Bindable
{
    public class SIButton : VisualElement
    {
        // Clicks the button as the pointer would, at its centre; a disabled button takes no click.
        // The stand-in gives no feedback either way.
        public void SimulateButtonClick(bool withFeedback = true)
        {
            if (!enabledInHierarchy) return;
            var centre = worldBound.center;
            Dispatch(new ClickEvent { position = new Vector3(centre.x, centre.y, 0f) });
        }
    }

    public class SIDropdown : VisualElement
    {
        public event Action<int> Selected;

        public void TriggerSelectionEvent(int index) => Selected?.Invoke(index);
    }

    public class SIText : TextElement { }

    public class SIImage : Image
    {
        // The address of the game picture it shows; the stand-in has no picture store to load it from.
        public string address { get; private set; }

        public void SetImage(string address, Il2CppSystem.Object context) => this.address = address;
    }

    public class SIGradient : VisualElement
    {
        public enum Direction { Vertical = 1 }

        public Color m_startColour, m_endColour;

        public Direction GradientDirection { get; set; }

        public void ApplyColours(Color start, Color end)
        {
            m_startColour = start;
            m_endColour = end;
        }
    }

    // An element whose subtree shows the game data at a binding key while it is bound.
    public class BindingRoot : VisualElement
    {
        public Bindings.Key? Bound { get; private set; }

        public void Bind(ref Bindings.Key key) => Bound = key;

        public void Unbind(bool clear) => Bound = null;
    }
}
