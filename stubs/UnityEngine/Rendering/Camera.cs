// Stand-in for UnityEngine's Camera and ScreenCapture (the engine can't be had here): a render gives a blank image of the clear colour, but the files are really written.
using System.IO;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        // Nothing in the scene is drawn: a render is the clear colour alone.
        internal static readonly Color32 ClearColour = new Color32(0, 0, 0, 255);

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public RenderTexture targetTexture { get; set; }

        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView;
            nearClipPlane = other.nearClipPlane;
            allowHDR = other.allowHDR;
            allowMSAA = other.allowMSAA;
            targetTexture = other.targetTexture;
        }

        /// <summary>Fills the target texture with the clear colour (rendering to the screen shows nothing here).</summary>
        public void Render()
        {
            var target = targetTexture;
            if (!target) return;
            for (int i = 0; i < target.pixels.Length; i++) target.pixels[i] = ClearColour;
        }
    }

    public static class ScreenCapture
    {
        /// <summary>Writes a PNG of the screen's size in the clear colour at once (the engine writes it at the end of the frame).</summary>
        public static void CaptureScreenshot(string filename)
        {
            int w = Screen.width, h = Screen.height;
            var pixels = new Color32[w * h];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = Camera.ClearColour;
            File.WriteAllBytes(filename, Png.Encode(w, h, pixels));
        }
    }
}
