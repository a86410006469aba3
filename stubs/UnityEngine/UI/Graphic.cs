// Stand-in for the Unity engine (not the real engine): UI graphics (Graphic, Image, RawImage, Text) as data; meshes are vertex lists.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public enum CanvasUpdate { Prelayout, Layout, PostLayout, PreRender, LatePreRender }

    public interface IMaterialModifier { Material GetModifiedMaterial(Material baseMaterial); }

    public class VertexHelper : System.IDisposable
    {
        readonly List<Vector3> m_Positions = new List<Vector3>();
        readonly List<Color32> m_Colors = new List<Color32>();
        readonly List<Vector2> m_Uvs = new List<Vector2>();
        readonly List<int> m_Indices = new List<int>();

        public int currentVertCount => m_Positions.Count;
        public int currentIndexCount => m_Indices.Count;

        public void Clear()
        {
            m_Positions.Clear(); m_Colors.Clear(); m_Uvs.Clear(); m_Indices.Clear();
        }

        public void AddVert(Vector3 position, Color32 color, Vector2 uv0)
        {
            m_Positions.Add(position); m_Colors.Add(color); m_Uvs.Add(uv0);
        }

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            m_Indices.Add(idx0); m_Indices.Add(idx1); m_Indices.Add(idx2);
        }

        public void Dispose() => Clear();
    }

    [RequireComponent(typeof(RectTransform), typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        static Material s_DefaultUI;
        public static Material defaultGraphicMaterial => s_DefaultUI != null ? s_DefaultUI : (s_DefaultUI = new Material(Shader.Find("UI/Default")));

        [SerializeField] protected Material m_Material;
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] bool m_RaycastTarget = true;
        CanvasRenderer m_CanvasRenderer;
        protected bool m_VertsDirty, m_MaterialDirty;
        readonly VertexHelper m_VertexHelper = new VertexHelper();

        public virtual Color color
        {
            get => m_Color;
            set { if (m_Color != value) { m_Color = value; SetVerticesDirty(); } }
        }

        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
        public virtual Material defaultMaterial => defaultGraphicMaterial;

        public virtual Material material
        {
            get => m_Material != null ? m_Material : defaultMaterial;
            set { if (m_Material != value) { m_Material = value; SetMaterialDirty(); } }
        }

        // The material after every IMaterialModifier on the object has had its turn.
        public virtual Material materialForRendering
        {
            get
            {
                Material m = material;
                foreach (IMaterialModifier modifier in GetComponents<IMaterialModifier>()) m = modifier.GetModifiedMaterial(m);
                return m;
            }
        }

        public virtual Texture mainTexture => material != null ? material.mainTexture : null;
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();

        public CanvasRenderer canvasRenderer
        {
            get
            {
                if (m_CanvasRenderer == null) m_CanvasRenderer = GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();
                return m_CanvasRenderer;
            }
        }

        public virtual void SetAllDirty()
        {
            SetLayoutDirty();
            SetVerticesDirty();
            SetMaterialDirty();
        }

        public virtual void SetLayoutDirty() => LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
        /// <summary>
        /// This only sets a flag, while Unity also registers the graphic for the next canvas
        /// update; in this stub the mesh is rebuilt only when Rebuild(PreRender) is called.
        /// </summary>
        public virtual void SetVerticesDirty() => m_VertsDirty = true;
        public virtual void SetMaterialDirty() => m_MaterialDirty = true;

        // Regenerates the mesh from OnPopulateMesh when the vertices are dirty (the canvas would do this before drawing).
        public virtual void Rebuild(CanvasUpdate update)
        {
            if (update != CanvasUpdate.PreRender) return;
            if (m_VertsDirty) { OnPopulateMesh(m_VertexHelper); m_VertsDirty = false; }
            // The material flag is cleared without applying anything, and the mesh stays in the
            // VertexHelper; Unity hands both to the CanvasRenderer.
            m_MaterialDirty = false;
        }

        // One quad over the rect in the graphic's colour.
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            Rect r = rectTransform != null ? rectTransform.rect : Rect.zero;
            Color32 c = color;
            vh.Clear();
            vh.AddVert(new Vector3(r.xMin, r.yMin), c, new Vector2(0f, 0f));
            vh.AddVert(new Vector3(r.xMin, r.yMax), c, new Vector2(0f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMax), c, new Vector2(1f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMin), c, new Vector2(1f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        // Tints are applied at once to the CanvasRenderer (no fade over time).
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha)
        {
            if (!useAlpha) targetColor.a = canvasRenderer.GetColor().a;
            canvasRenderer.SetColor(targetColor);
        }

        /// <summary>
        /// The alpha is set at once, while Unity tweens it over the duration.
        /// </summary>
        public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) => canvasRenderer.SetAlpha(alpha);

        protected override void OnEnable()
        {
            base.OnEnable();
            SetAllDirty();
        }
    }

    public abstract class MaskableGraphic : Graphic, IMaterialModifier
    {
        public bool maskable { get; set; } = true;
        /// <summary>
        /// This returns the material unchanged, while Unity's MaskableGraphic swaps in a stencil
        /// material under a Mask.
        /// </summary>
        public virtual Material GetModifiedMaterial(Material baseMaterial) => baseMaterial;
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }

        [SerializeField] Sprite m_Sprite;
        Sprite m_OverrideSprite;
        float m_FillAmount = 1f;

        public Sprite sprite
        {
            get => m_Sprite;
            set { if (m_Sprite != value) { m_Sprite = value; SetAllDirty(); } }
        }

        public Sprite overrideSprite
        {
            get => m_OverrideSprite != null ? m_OverrideSprite : sprite;
            set { if (m_OverrideSprite != value) { m_OverrideSprite = value; SetAllDirty(); } }
        }

        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        /// <summary>
        /// Image keeps the base quad for every type, so fillAmount, type and the fill settings
        /// change no vertices here, unlike Unity.
        /// </summary>
        public float fillAmount { get => m_FillAmount; set { m_FillAmount = Mathf.Clamp01(value); SetVerticesDirty(); } }
        public bool fillClockwise { get; set; } = true;
        public int fillOrigin { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
        public override Texture mainTexture => overrideSprite != null ? overrideSprite.texture : base.mainTexture;
    }

    public class RawImage : MaskableGraphic
    {
        Texture m_Texture;
        public Texture texture { get => m_Texture; set { if (m_Texture != value) { m_Texture = value; SetAllDirty(); } } }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public override Texture mainTexture => m_Texture != null ? m_Texture : base.mainTexture;
    }

    public class Text : MaskableGraphic
    {
        [SerializeField] string m_Text = "";
        public virtual string text
        {
            get => m_Text;
            set { if (m_Text != (value ?? "")) { m_Text = value ?? ""; SetAllDirty(); } }
        }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public float lineSpacing { get; set; } = 1f;
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
    }
}
