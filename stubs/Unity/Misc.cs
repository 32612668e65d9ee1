// Stand-in for the rest of UnityEngine that the plugin touches (Unity can't be had here): animators, renderers,
// colliders, sprites, fonts, key codes, text anchors and the graphics device. No renderer: bounds are plain boxes.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Sprite : Object { }

    public class Texture2D : Object { }

    public class Font : Object { }

    public class Material : Object { }

    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
    }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class Animator : Behaviour
    {
        public AnimatorControllerParameter[] parameters = new AnimatorControllerParameter[0];
        private Dictionary<string, object> _values = new Dictionary<string, object>();

        public void SetFloat(string n, float v) => _values[n] = v;
        public void SetBool(string n, bool v) => _values[n] = v;
        public void SetInteger(string n, int v) => _values[n] = v;
        /// <summary>
        /// A trigger stays set here until it is overwritten. Unity clears it once a transition uses
        /// it.
        /// </summary>
        public void SetTrigger(string n) => _values[n] = true;
        public float GetFloat(string n) => _values.TryGetValue(n, out var v) && v is float f ? f : 0f;
        public bool GetBool(string n) => _values.TryGetValue(n, out var v) && v is bool b && b;
        public int GetInteger(string n) => _values.TryGetValue(n, out var v) && v is int i ? i : 0;

        internal override void ResetCopy() => _values = new Dictionary<string, object>(_values);
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Vector3 size = Vector3.one;
        public Bounds bounds => WorldBounds(transform, size);

        // World space, as Unity gives them: the box grows with the scale of the object and its parents.
        internal static Bounds WorldBounds(Transform t, Vector3 size)
        {
            var world = Vector3.Scale(size, t.lossyScale);
            // Unity takes bounds from the mesh. Here they are a box of the size field, scaled by
            // lossyScale and ignoring rotation, raised by half its height so that its base sits at
            // the position.
            return new Bounds(t.position + Vector3.up * (world.y * 0.5f), world);
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer { }

    public class ParticleSystemRenderer : Renderer { }

    public class MeshFilter : Component { }

    public class Collider : Component
    {
        public bool enabled = true;
        public Vector3 size = Vector3.one;
        public Bounds bounds => Renderer.WorldBounds(transform, size);
    }

    public class BoxCollider : Collider { }

    public class CapsuleCollider : Collider { }

    public class Rigidbody : Component { }

    public class Joint : Component { }

    public static class SystemInfo
    {
        // The game host is a client with a screen.
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = Rendering.GraphicsDeviceType.Vulkan;
    }

    public enum TextAnchor
    {
        UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2,
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLCore = 17, Vulkan = 21 }
}
