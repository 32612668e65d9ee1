// Stand-in for Jotunn's extension methods (Jotunn can't be had here).
using UnityEngine;

namespace Jotunn.Extensions
{
    public static class GameObjectExtension
    {
        /// <summary>The object's component of that type, added first if it has none.</summary>
        public static T GetOrAddComponent<T>(this GameObject gameObject) where T : Component =>
            gameObject.GetComponent<T>() ?? gameObject.AddComponent<T>();
    }
}
