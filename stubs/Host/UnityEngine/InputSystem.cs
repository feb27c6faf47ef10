// Stand-in for Unity's Input System: the current mouse and keyboard, whose state the runner or a test
// sets each frame, after Time.NextFrame. A button reads "this frame" when it changed in the current frame.
namespace UnityEngine.InputSystem
{
    using UnityEngine.InputSystem.Controls;

    public class Pointer
    {
        public Vector2Control position { get; } = new();
    }

    public class Mouse : Pointer
    {
        public static Mouse current { get; set; } = new();

        public ButtonControl leftButton { get; } = new();
        public ButtonControl rightButton { get; } = new();
    }

    public class Keyboard
    {
        public static Keyboard current { get; set; } = new();

        public Keyboard() => escapeKey = new KeyControl(anyKey);

        public AnyKeyControl anyKey { get; } = new();
        public KeyControl escapeKey { get; }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class InputControl<TValue>
    {
        TValue value;

        public TValue ReadValue() => value;

        public void Set(TValue value) => this.value = value;
    }

    // Position on the screen in pixels, y measured up from the bottom edge.
    public class Vector2Control : InputControl<Vector2> { }

    public class ButtonControl
    {
        int changedFrame = -1;

        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame => isPressed && changedFrame == Time.frameCount;
        public bool wasReleasedThisFrame => !isPressed && changedFrame == Time.frameCount;

        public virtual void Set(bool pressed)
        {
            if (pressed == isPressed) return;
            isPressed = pressed;
            changedFrame = Time.frameCount;
        }
    }

    public class AnyKeyControl : ButtonControl { }

    // A key; pressing or releasing it does the same to the keyboard's any-key control.
    public class KeyControl : ButtonControl
    {
        readonly AnyKeyControl anyKey;

        public KeyControl(AnyKeyControl anyKey) => this.anyKey = anyKey;

        public override void Set(bool pressed)
        {
            base.Set(pressed);
            anyKey.Set(pressed);
        }
    }
}
