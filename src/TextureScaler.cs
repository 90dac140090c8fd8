using UnityEngine;

namespace IxvoVo.Aquarium
{
    public class TextureScaler
    {

        /// <summary>
        /// Returns a new texture at the given size and leaves src unchanged.
        /// </summary>
        public static Texture2D scaled(Texture2D src, int width, int height, FilterMode mode = FilterMode.Trilinear)
        {
            Rect texR = new Rect(0, 0, width, height);
            RenderTexture previous = RenderTexture.active;
            _gpu_scale(src, width, height, mode);

            //Get rendered data back to a new texture
            Texture2D result = new Texture2D(width, height, TextureFormat.ARGB32, true);
            result.Resize(width, height);
            // ReadPixels copies from the active render target set by _gpu_scale, so it must run
            // before the previous target is restored.
            result.ReadPixels(texR, 0, 0, true);
            RenderTexture rtt = RenderTexture.active;
            RenderTexture.active = previous;
            rtt.Release();
            return result;
        }

        /// <summary>
        /// Resizes tex in place; Apply(true) uploads the result with mipmaps.
        /// </summary>
        public static void scale(Texture2D tex, int width, int height, FilterMode mode = FilterMode.Trilinear)
        {
            Rect texR = new Rect(0, 0, width, height);
            RenderTexture previous = RenderTexture.active;
            _gpu_scale(tex, width, height, mode);

            //Get rendered data back to the same texture
            tex.Resize(width, height);
            tex.ReadPixels(texR, 0, 0, true);
            RenderTexture rtt = RenderTexture.active;
            RenderTexture.active = previous;
            rtt.Release();
            tex.Apply(true);
        }

        static void _gpu_scale(Texture2D src, int width, int height, FilterMode fmode)
        {
            //We need the source texture in VRAM because we render with it
            src.filterMode = fmode;
            // Uploads pending CPU-side pixels so the draw uses current data.
            src.Apply(true);

            //Using RTT for best quality and performance
            RenderTexture rtt = new RenderTexture(width, height, 32);
            Graphics.SetRenderTarget(rtt);

            // Maps the unit square onto the whole target with y pointing down, so the draw below
            // fills it.
            GL.LoadPixelMatrix(0, 1, 1, 0); // Note: z value of vertices don't make a difference because we are using ortho projection
            // Clears to transparent so transparent areas of src stay transparent.
            GL.Clear(true, true, new Color(0, 0, 0, 0));
            Graphics.DrawTexture(new Rect(0, 0, 1, 1), src);

        }

    }
}
