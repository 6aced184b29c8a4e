// Stand-in for Unity: Input System Keyboard, Mouse and Touchscreen devices. Written from the game's calls and Unity's documented behaviour.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>The keyboard; the host presses keys by name (see HostInput).</summary>
    public class Keyboard
    {
        public static Keyboard current => HostInput.keyboard;

        internal readonly Dictionary<string, KeyControl> keys = new Dictionary<string, KeyControl>();
        internal KeyControl Key(string name) => keys.TryGetValue(name, out var k) ? k : keys[name] = new KeyControl();

        public KeyControl aKey => Key("a");
        public KeyControl bKey => Key("b");
        public KeyControl cKey => Key("c");
        public KeyControl dKey => Key("d");
        public KeyControl eKey => Key("e");
        public KeyControl fKey => Key("f");
        public KeyControl iKey => Key("i");
        public KeyControl jKey => Key("j");
        public KeyControl kKey => Key("k");
        public KeyControl lKey => Key("l");
        public KeyControl mKey => Key("m");
        public KeyControl qKey => Key("q");
        public KeyControl sKey => Key("s");
        public KeyControl wKey => Key("w");
        public KeyControl digit1Key => Key("1");
        public KeyControl digit2Key => Key("2");
        public KeyControl digit3Key => Key("3");
        public KeyControl digit4Key => Key("4");
        public KeyControl spaceKey => Key("space");
        public KeyControl escapeKey => Key("escape");
        public KeyControl upArrowKey => Key("up");
        public KeyControl downArrowKey => Key("down");
        public KeyControl leftArrowKey => Key("left");
        public KeyControl rightArrowKey => Key("right");
    }

    /// <summary>The mouse; its position is in screen pixels.</summary>
    public class Mouse
    {
        public static Mouse current => HostInput.mouse;
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public Vector2Control position { get; } = new Vector2Control();
        public Vector2Control scroll { get; } = new Vector2Control();
    }

    /// <summary>No touch device is attached in this stand-in, so current is null.</summary>
    public class Touchscreen
    {
        public static Touchscreen current => null;
        public TouchControl[] touches { get; } = new TouchControl[0];
    }
}
