// Stand-in for URP's 2D PixelPerfectCamera (UnityEngine.Experimental.Rendering.Universal): values only.
namespace UnityEngine.Experimental.Rendering.Universal
{
    public class PixelPerfectCamera : MonoBehaviour
    {
        public int assetsPPU { get; set; } = 100;
        public int refResolutionX { get; set; } = 320;
        public int refResolutionY { get; set; } = 180;
    }
}
