// Stand-in for the engine's UnityEngine.dll (the engine is not rebuilt here): one obsolete API of each kind of update rule, with its target.
using System;

namespace UnityEngine
{
    public class Transform
    {
        [Obsolete("FindChild has been renamed. (UnityUpgradable) -> Find")]
        public Transform FindChild(string name) => Find(name);

        /// <summary>
        /// Always null, unlike Unity, which returns a found child.
        /// </summary>
        public Transform Find(string name) => null;
    }

    [Obsolete("PhysicMaterial has been renamed. (UnityUpgradable) -> [UnityEngine] UnityEngine.PhysicsMaterial")]
    public class PhysicMaterial
    {
    }

    public class PhysicsMaterial
    {
    }

    public class Application
    {
        [Obsolete("Use ScreenCapture.CaptureScreenshot. (UnityUpgradable) -> [UnityEngine] UnityEngine.ScreenCapture.CaptureScreenshot(*)", true)]
        public static void CaptureScreenshot(string filename) => ScreenCapture.CaptureScreenshot(filename);
    }

    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string filename)
        {
        }
    }
}
