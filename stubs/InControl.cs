// Stand-in for InControl: devices with controls, action sets with key and device bindings. No
// pad is attached here, so the keyboard path is the one players take.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace InControl
{
    public enum InputControlType { None = 0, LeftStickUp, LeftStickDown, LeftStickLeft, LeftStickRight, LeftStickButton, RightStickButton, DPadUp, DPadDown, DPadLeft, DPadRight, Action1, Action2, Action3, Action4, LeftBumper, RightBumper, LeftTrigger, RightTrigger, Back, Start, Select, Menu, Command }
    public enum Key { None, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Space, Escape, Shift, Control, Alt }

    public class InputControl
    {
        public InputControlType Target { get; }
        public InputControl(InputControlType target) { Target = target; }
        public bool IsPressed { get; set; }
        public bool WasPressed { get; set; }
        public bool WasReleased { get; set; }
        /// <summary>
        /// Value here is only 0 or 1, following IsPressed, while InControl's controls report analog
        /// readings such as partial stick or trigger travel.
        /// </summary>
        public float Value => IsPressed ? 1f : 0f;
    }
    public class InputDevice
    {
        public static readonly InputDevice Null = new InputDevice("None");
        readonly Dictionary<InputControlType, InputControl> controls = new Dictionary<InputControlType, InputControl>();
        public InputDevice(string name) { Name = name; }
        public string Name { get; }
        public bool IsAttached { get; set; }
        public IEnumerable<InputControl> Controls => controls.Values;
        /// <summary>
        /// Asking for a control the device lacks creates and stores one in this stub, while
        /// InControl returns InputControl.Null instead.
        /// </summary>
        public InputControl GetControl(InputControlType type) { if (!controls.TryGetValue(type, out var c)) controls[type] = c = new InputControl(type); return c; }
    }
    public static class InputManager
    {
        public static List<InputDevice> Devices { get; } = new List<InputDevice>();
        public static InputDevice ActiveDevice => Devices.FirstOrDefault() ?? InputDevice.Null;
    }
    public abstract class BindingSource { public abstract string Name { get; } }
    public class KeyBindingSource : BindingSource
    {
        public KeyBindingSource(params Key[] keys) { Keys = keys; }
        public Key[] Keys { get; }
        public override string Name => string.Join(" + ", Keys);
    }
    public class DeviceBindingSource : BindingSource
    {
        public DeviceBindingSource(InputControlType control) { Control = control; }
        public InputControlType Control { get; }
        public override string Name => Control.ToString();
    }
    public class PlayerAction
    {
        readonly List<BindingSource> bindings = new List<BindingSource>();
        public PlayerAction(string name, PlayerActionSet owner) { Name = name; owner?.actions.Add(this); }
        public string Name { get; }
        public IEnumerable<BindingSource> Bindings => bindings;
        public void AddDefaultBinding(params Key[] keys) => bindings.Add(new KeyBindingSource(keys));
        public void AddDefaultBinding(InputControlType control) => bindings.Add(new DeviceBindingSource(control));
        public bool IsPressed { get; set; }
        public bool WasPressed { get; set; }
        public void ClearInputState() { IsPressed = WasPressed = false; }
    }
    public abstract class PlayerActionSet
    {
        internal readonly List<PlayerAction> actions = new List<PlayerAction>();
        public IEnumerable<PlayerAction> Actions => actions;
        public InputDevice Device { get; set; }
        public bool Enabled { get; set; } = true;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Update() { }
        public void ClearInputState() { foreach (var a in actions) a.ClearInputState(); }
        protected PlayerAction CreatePlayerAction(string name) => new PlayerAction(name, this);
    }
}
