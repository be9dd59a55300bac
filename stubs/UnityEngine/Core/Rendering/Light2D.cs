// Stand-in for URP's 2D light (UnityEngine.Rendering.Universal.Light2D): values only. intensity is a real property
// setter, so a Harmony patch on it sees every write.
namespace UnityEngine.Rendering.Universal
{
    /// <summary>
    /// Values are only stored here; unlike URP's Light2D, setting them lights nothing.
    /// </summary>
    public sealed class Light2D : MonoBehaviour
    {
        [SerializeField] float m_Intensity = 1f;
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] float m_PointLightInnerRadius, m_PointLightOuterRadius = 1f, m_PointLightInnerAngle = 360f, m_PointLightOuterAngle = 360f;
        [SerializeField] float m_FalloffIntensity = 0.5f;
        [SerializeField] Sprite m_LightCookieSprite;
        [SerializeField] int m_BlendStyleIndex;

        public float intensity { get => m_Intensity; set => m_Intensity = value; }
        public Color color { get => m_Color; set => m_Color = value; }
        public float pointLightInnerRadius { get => m_PointLightInnerRadius; set => m_PointLightInnerRadius = value; }
        public float pointLightOuterRadius { get => m_PointLightOuterRadius; set => m_PointLightOuterRadius = value; }
        public float pointLightInnerAngle { get => m_PointLightInnerAngle; set => m_PointLightInnerAngle = value; }
        public float pointLightOuterAngle { get => m_PointLightOuterAngle; set => m_PointLightOuterAngle = value; }
        public float falloffIntensity { get => m_FalloffIntensity; set => m_FalloffIntensity = value; }
        public Sprite lightCookieSprite { get => m_LightCookieSprite; set => m_LightCookieSprite = value; }
        public int blendStyleIndex { get => m_BlendStyleIndex; set => m_BlendStyleIndex = value; }
    }
}
