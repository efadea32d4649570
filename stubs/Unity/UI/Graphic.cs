// Stand-in for Unity's UnityEngine.UI graphics: Graphic, Image, RawImage and Text hold their values; nothing is drawn.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        private static Material defaultMaterial;
        private Material m_Material;

        public Color color { get; set; } = Color.white;
        public Material material
        {
            get { return m_Material != null ? m_Material : defaultMaterial ?? (defaultMaterial = new Material { name = "Default UI Material" }); }
            set { m_Material = value; }
        }
        /// <summary>
        /// Here this casts transform, so it throws when the object has a plain Transform. Unity's
        /// Graphic requires a RectTransform and looks it up as a component.
        /// </summary>
        public RectTransform rectTransform { get { return (RectTransform)transform; } }
    }

    public class Image : Graphic
    {
        private Sprite m_OverrideSprite;
        private float m_FillAmount = 1f;

        public Sprite sprite { get; set; }
        public Sprite overrideSprite { get { return m_OverrideSprite != null ? m_OverrideSprite : sprite; } set { m_OverrideSprite = value; } }
        public float fillAmount { get { return m_FillAmount; } set { m_FillAmount = Mathf.Clamp01(value); } }
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }

    public class Text : Graphic
    {
        public string text { get; set; } = string.Empty;
    }
}
