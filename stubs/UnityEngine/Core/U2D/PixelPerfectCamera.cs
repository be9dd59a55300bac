// Stand-in for URP's 2D PixelPerfectCamera (UnityEngine.Experimental.Rendering.Universal): values only.
namespace UnityEngine.Experimental.Rendering.Universal
{
    public class PixelPerfectCamera : MonoBehaviour
    {
        public int assetsPPU { get; set; } = 100;
        public int refResolutionX { get; set; } = 320;
        public int refResolutionY { get; set; } = 180;
        public bool upscaleRT { get; set; }
        public bool pixelSnapping { get; set; }
        public bool cropFrameX { get; set; }
        public bool cropFrameY { get; set; }
        public bool stretchFill { get; set; }
        public int pixelRatio => 1;
        public Vector3 RoundToPixel(Vector3 position) => position;
    }
}

namespace UnityEngine.U2D
{
    public class PixelPerfectCamera : UnityEngine.Experimental.Rendering.Universal.PixelPerfectCamera { }
}
