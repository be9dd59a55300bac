// Stand-in for URP's 2D light (UnityEngine.Rendering.Universal.Light2D) and UnityEngine.Rendering.SortingGroup:
// values only. intensity is a real property setter, so a Harmony patch on it sees every write.
namespace UnityEngine.Rendering.Universal
{
    public class Light2DBase : MonoBehaviour { }

    public sealed class Light2D : Light2DBase
    {
        public enum LightType { Parametric = 0, Freeform = 1, Sprite = 2, Point = 3, Global = 4 }
        public enum NormalMapQuality { Disabled = 2, Fast = 0, Accurate = 1 }
        public enum OverlapOperation { Additive, AlphaBlend }

        [SerializeField] float m_Intensity = 1f;
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] LightType m_LightType = LightType.Point;
        [SerializeField] float m_PointLightInnerRadius, m_PointLightOuterRadius = 1f, m_PointLightInnerAngle = 360f, m_PointLightOuterAngle = 360f;
        [SerializeField] float m_FalloffIntensity = 0.5f, m_ShadowIntensity, m_VolumeIntensity;
        [SerializeField] Sprite m_LightCookieSprite;
        [SerializeField] int m_BlendStyleIndex, m_LightOrder;
        [SerializeField] bool m_ShadowsEnabled, m_VolumetricEnabled;

        public float intensity { get => m_Intensity; set => m_Intensity = value; }
        public Color color { get => m_Color; set => m_Color = value; }
        public LightType lightType { get => m_LightType; set => m_LightType = value; }
        public float pointLightInnerRadius { get => m_PointLightInnerRadius; set => m_PointLightInnerRadius = value; }
        public float pointLightOuterRadius { get => m_PointLightOuterRadius; set => m_PointLightOuterRadius = value; }
        public float pointLightInnerAngle { get => m_PointLightInnerAngle; set => m_PointLightInnerAngle = value; }
        public float pointLightOuterAngle { get => m_PointLightOuterAngle; set => m_PointLightOuterAngle = value; }
        public float falloffIntensity { get => m_FalloffIntensity; set => m_FalloffIntensity = value; }
        public float shadowIntensity { get => m_ShadowIntensity; set => m_ShadowIntensity = value; }
        public bool shadowsEnabled { get => m_ShadowsEnabled; set => m_ShadowsEnabled = value; }
        public float volumeIntensity { get => m_VolumeIntensity; set => m_VolumeIntensity = value; }
        public bool volumetricEnabled { get => m_VolumetricEnabled; set => m_VolumetricEnabled = value; }
        public Sprite lightCookieSprite { get => m_LightCookieSprite; set => m_LightCookieSprite = value; }
        public int blendStyleIndex { get => m_BlendStyleIndex; set => m_BlendStyleIndex = value; }
        public int lightOrder { get => m_LightOrder; set => m_LightOrder = value; }
    }
}

namespace UnityEngine.Rendering
{
    public sealed class SortingGroup : Behaviour
    {
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get => SortingLayer.IDToName(sortingLayerID); set => sortingLayerID = SortingLayer.NameToID(value); }
        public int sortingOrder { get; set; }
    }
}
