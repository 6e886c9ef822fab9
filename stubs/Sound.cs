// Stand-in for the game's sound libraries (Sonigon, SoundImplementation); the plug-in only
// imports their namespaces.
namespace Sonigon { public class SoundEvent : UnityEngine.ScriptableObject { } }
namespace SoundImplementation { public class SoundPlayerStatic { } }
