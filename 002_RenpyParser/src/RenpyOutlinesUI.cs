/*
 * Draws layered outline copies of a TextMeshPro text. Each AddNewOutline clones the main text. The
 * first clone becomes a container that the main text is moved into, and later clones go inside
 * that container just before the main text, so they render behind it. LateUpdate compares text
 * hashes (and, with a typewriter effect, hashes of its full and displayed text) and copies changes
 * onto the layers, then matches submesh materials to their layer, once at once and once a frame
 * later. ApplyOutlines turns RenpyOutlines entries into outline width, colour and offset per
 * layer, and ResetStructure undoes the nesting.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System.Collections;
using TMPro;
using RenPyParser.VGPrompter.DataHolders;
using TextTypewriterEffect;
using UnityPS;
using static TextTypewriterEffect.TextTypewriterEffect;

public class RenpyOutlinesUI : MonoBehaviour
{
    private List<TextMeshProUGUI> outlineTexts = new List<TextMeshProUGUI>();
    /// <summary>
    /// Index 0 is the container clone that holds the main text; ResetStructure restores the main
    /// text's layout from it.
    /// </summary>
    private List<RectTransform> outlineRectTransforms = new List<RectTransform>();
    /// <summary>
    /// Reused buffer passed to the typewriter vertex colouring, so no new list is allocated on each
    /// update.
    /// </summary>
    private List<Color32> m_ScratchColorBuffer = new List<Color32>();
    /// <summary>
    /// Materials created here for submeshes, tracked so each is destroyed when it is replaced and
    /// on destroy, since Unity does not free them with the object.
    /// </summary>
    private Dictionary<TMP_SubMeshUI, Material> m_SubMeshMaterials = new Dictionary<TMP_SubMeshUI, Material>();

    public Transform rootTransform;
    public TextMeshProUGUI mainText;
    public TextTypewriterEffect.TextTypewriterEffect TextTypewriterEffect;
    private RectTransform mainTextRectTransform;
    private bool dirty;
    private RenpyOutlines outlines;
    /// <summary>
    /// Hash of the displayed text when the layers were last synced; ResetStructure sets it back to
    /// zero.
    /// </summary>
    private uint m_LastUpdatedStringHash;
    /// <summary>
    /// Hash of the typewriter's full text last pushed into a layer mesh; this is one value shared
    /// by all layers.
    /// </summary>
    private uint m_LastTteT2Hash;
    public void Start()
    {
        mainTextRectTransform = mainText.GetComponent<RectTransform>();
    }

    public void ResetStructure()
    {
        if (outlineRectTransforms.Count > 0)
        {
            // The first clone wraps the main text, so its layout is the main text's original one.
            // Copying it back and then destroying the clone, which also removes the clones nested
            // in it, returns the main text to where it started.
            RectTransform originalMainTextRT = outlineRectTransforms[0];
            mainTextRectTransform.SetParent(rootTransform);
            mainTextRectTransform.anchorMin = originalMainTextRT.anchorMin;
            mainTextRectTransform.anchorMax = originalMainTextRT.anchorMax;
            mainTextRectTransform.pivot = originalMainTextRT.pivot;
            mainTextRectTransform.offsetMin = originalMainTextRT.offsetMin;
            mainTextRectTransform.offsetMax = originalMainTextRT.offsetMax;
            mainTextRectTransform.anchoredPosition = originalMainTextRT.anchoredPosition;
            mainTextRectTransform.sizeDelta = originalMainTextRT.sizeDelta;

            Destroy(originalMainTextRT.gameObject);
            outlineTexts.Clear();
            outlineRectTransforms.Clear();
            m_LastUpdatedStringHash = 0;
            m_LastTteT2Hash = 0;
        }
    }

    public TextMeshProUGUI AddNewOutline()
    {
        // This is the main text's index in its current parent, and the clone takes that slot. On
        // the first call the clone replaces the main text in the hierarchy; later it lands just
        // before the main text and draws behind it.
        int siblingIndex = mainText.transform.GetSiblingIndex();
        GameObject outlineTextObject = Instantiate(mainText.gameObject, rootTransform);
        RectTransform outlineTextRectTransform = outlineTextObject.GetComponent<RectTransform>();
        if (outlineRectTransforms.Count > 0)
        {
            // Later layers become siblings of the main text inside the first clone, stretched over
            // it with a top-left pivot.
            Transform parent = mainTextRectTransform.transform.parent;
            outlineTextObject.transform.SetParent(parent);
            outlineTextRectTransform.anchorMin = new Vector2(0, 0);
            outlineTextRectTransform.anchorMax = new Vector2(1, 1);
            outlineTextRectTransform.pivot = new Vector2(0, 1);
            outlineTextRectTransform.offsetMin = Vector2.zero;
            outlineTextRectTransform.offsetMax = Vector2.zero;
            outlineTextRectTransform.anchoredPosition = Vector2.zero;
        }
        else
        {
            // AddNewOutline can run before Start has cached the rect transform.
            if (mainTextRectTransform == null)
            {
                mainTextRectTransform = mainText.GetComponent<RectTransform>();
            }
            RectTransform rt = mainTextRectTransform;
            // First layer: the main text moves inside the clone and fills it, which makes the
            // clone the container for all later layers.
            rt.SetParent(outlineTextObject.transform);
            rt.anchorMin = new Vector2(0, 0);
            rt.anchorMax = new Vector2(1, 1);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            rt.anchoredPosition = Vector2.zero;
        }
        outlineTextObject.transform.SetSiblingIndex(siblingIndex);
        
        TextMeshProUGUI newOutline = outlineTextObject.GetComponent<TextMeshProUGUI>();
        newOutline.fontMaterial = newOutline.fontSharedMaterial;

        SetTextInternal(newOutline);
        m_LastUpdatedStringHash = GetLastTextHash();

        // Apply changes
        newOutline.SetAllDirty();
        newOutline.ForceMeshUpdate(true);

        LayoutElement newlayout = newOutline.GetComponent<LayoutElement>();
        if (newlayout != null)
        {
            newlayout.ignoreLayout = false;
        }

        outlineTexts.Add(newOutline);
        outlineRectTransforms.Add(outlineTextRectTransform);
        // Marking dirty makes the next LateUpdate re-sync every layer and refresh their submeshes.
        dirty = true;

        return newOutline;
    }

    private void SetTextInternal(TextMeshProUGUI textMesh)
    {
        // With a typewriter effect a layer holds the full text, and its vertex colours follow
        // DisplayedTextCharacterCount. The full text is reassigned only when its hash differs from
        // the last one pushed, which avoids a mesh rebuild for every revealed character.
        if (TextTypewriterEffect)
        {
            int charCount = TextTypewriterEffect.DisplayedTextCharacterCount;
            string fullText = TextTypewriterEffect.GetFullText();
            uint fullTextHash = HashUtility.FNV_1a(fullText);

            if (fullTextHash != m_LastTteT2Hash)
            {
                textMesh.SetText(fullText);
                textMesh.ForceMeshUpdate();
                m_LastTteT2Hash = fullTextHash;
            }

            TMP_TextInfo textInfo = textMesh.textInfo;
            // Skipped when the mesh has no characters, such as for empty text.
            if (textInfo.characterCount > 0)
            {
                UpdateTypewriterTextVertColors(textMesh, textInfo, charCount, m_ScratchColorBuffer);
            }
        }
        else
        {
            textMesh.SetText(mainText.text);
        }
    }

    private uint GetLastTextHash()
    {
        if (TextTypewriterEffect)
        {
            return HashUtility.FNV_1a(TextTypewriterEffect.DisplayedText);
        }
        else
        {
            return HashUtility.FNV_1a(mainText.text);
        }
    }

    /// <summary>
    /// Always false while there are no layers, so LateUpdate does nothing until the first
    /// AddNewOutline.
    /// </summary>
    private bool HasTextChanged()
    {
        if (TextTypewriterEffect)
        {
            bool foundNewText = GetLastTextHash() != m_LastUpdatedStringHash;
            bool fullTextChanged = HashUtility.FNV_1a(TextTypewriterEffect.GetFullText()) != m_LastTteT2Hash;

            return (outlineTexts.Count > 0) && (foundNewText || fullTextChanged);
        }
        else
        {
            return (outlineTexts.Count > 0 && GetLastTextHash() != m_LastUpdatedStringHash);
        }
    }

    /// <summary>
    /// Runs after Update, so changes made to the main text during this frame are picked up.
    /// </summary>
    public void LateUpdate()
    {
        dirty = dirty || HasTextChanged();
        
        if (dirty)
        {
            foreach (TextMeshProUGUI outlineMeshText in outlineTexts)
            {
                SetTextInternal(outlineMeshText);
            }

            m_LastUpdatedStringHash = GetLastTextHash();

            dirty = false;

            // Passing true also schedules a second pass one frame later.
            UpdateSubMeshes(true);
        }
    }

    void UpdateSubMeshes(bool forceSecondUpdate)
    {
        if (forceSecondUpdate)
        {
            StartCoroutine(WaitBeforeSecondUpdateSubMeshes());
        }

        foreach (TextMeshProUGUI outlineText in outlineTexts)
        {
            TMP_SubMeshUI[] subMeshes = outlineText.GetComponentsInChildren<TMP_SubMeshUI>();

            Material sharedFontMaterial = outlineText.fontSharedMaterial;

            //Update the color of all the submeshes in our text to match the main text
            foreach (TMP_SubMeshUI subMesh in subMeshes)
            {
                // As the first sibling, the submesh draws before the layer's other children.
                subMesh.transform.SetAsFirstSibling();
                subMesh.raycastTarget = false;

                // Reads the rootTransform of the RenpyOutlinesUI on the submesh's parent layer. A
                // material is cloned only when that root has no RenpyButtonUI and the submesh has
                // a shared material.
                RenpyButtonUI buttonUI = subMesh.transform.parent.GetComponent<RenpyOutlinesUI>().rootTransform.GetComponent<RenpyButtonUI>();
                //We only need to clone the material if the submesh is not for the buttons as they will not add decorative material
                if ((buttonUI == null) && (subMesh.sharedMaterial != null))
                {
                    // A fresh clone is made on each pass, and the previous one stored in the
                    // dictionary is destroyed, so repeated updates do not pile up materials.
                    Material clonedMaterial = new Material(subMesh.GetModifiedMaterial(subMesh.sharedMaterial));
                    subMesh.material = clonedMaterial;
                    if (m_SubMeshMaterials.TryGetValue(subMesh, out Material previousMaterial) && previousMaterial != null)
                    {
                        Destroy(previousMaterial);
                    }
                    m_SubMeshMaterials[subMesh] = clonedMaterial;
                }

                // Copies face colour, outline colour and outline width from the layer's own
                // rendering material, so glyphs drawn by submeshes match the layer.
                Material parentMaterial = subMesh.transform.parent.GetComponent<TextMeshProUGUI>().materialForRendering;
                Material subMeshMaterial = subMesh.materialForRendering;

                if (parentMaterial != null && subMeshMaterial != null)
                {
                    SetMaterialColor(subMeshMaterial, parentMaterial, ShaderUtilities.ID_FaceColor);
                    SetMaterialColor(subMeshMaterial, parentMaterial, ShaderUtilities.ID_OutlineColor);

                    subMeshMaterial.SetFloat("_OutlineWidth", parentMaterial.GetFloat("_OutlineWidth"));
                }
            }
        }
    }

    IEnumerator WaitBeforeSecondUpdateSubMeshes()
    {
        // Waits one frame. The follow-up pass passes false, so it does not schedule another.
        yield return null;

        UpdateSubMeshes(false);
    }

    private void SetMaterialColor(Material subMeshMaterial, Material parentMaterial, int colorID)
    {
        if (subMeshMaterial == null || parentMaterial == null)
        {
            return;
        }

        subMeshMaterial.SetColor(colorID, parentMaterial.GetColor(colorID));
    }

    /// <summary>
    /// Applies at once, so a layer must already exist for every entry.
    /// </summary>
    public void SetOutlines(RenpyOutlines newOutlines)
    {
        outlines = newOutlines;

        ApplyOutlines();
    }

    public RenpyOutlines GetOutlines()
    {
        return outlines;
    }

    /// <summary>
    /// Entry i goes to layer i, so there must be at least one layer and as many layers as entries.
    /// Offsets chain: for example, offsets (2,3) then (4,1) become (2,-3) and (4,-1) after the y
    /// flip, so layer 1 sits at (2,2). Layer 0 is never moved.
    /// </summary>
    public void ApplyOutlines()
    {
        Vector2 parentOffset = Vector2.zero;

        //Don't change anything about the main text, maybe we want to apply some kind of side effect options to the main text, may be configurable in future
        ApplyOutline(outlines.outlines[0], outlineTexts[0], null, ref parentOffset);

        for (int i = 1; i < outlines.outlines.Count; i++)
        {
            ApplyOutline(outlines.outlines[i], outlineTexts[i], outlineRectTransforms[i], ref parentOffset);
        }

        mainTextRectTransform.anchoredPosition = Vector2.zero;

        UpdateSubMeshes(false);
    }

    private void ApplyOutline(RenpyOutlineData outline, TextMeshProUGUI text, RectTransform rectTransform, ref Vector2 parentOffset)
    {
        if (text.canvasRenderer == null)
        {
            return;
        }

        // Converts the outline size into TMP's relative outline width. For example, atlas padding
        // 9 and point size 90 give a scale of 0.125. At font size 32 the adjusted size is 4, so a
        // size-2 outline becomes width 0.5.
        float scale = text.font.atlasPadding * 1.25f / text.font.creationSettings.pointSize;
        float adjustedFontSize = text.fontSize * scale;
        float outlineWidth = outline.size / adjustedFontSize;

        text.outlineColor = outline.color;
        text.outlineWidth = outlineWidth;
        // The material face colour always takes the outline colour. A positive width also sets the
        // vertex face colour and the material outline colour, so the layer becomes one solid
        // colour.
        text.fontMaterial.SetColor(ShaderUtilities.ID_FaceColor, outline.color);
        text.fontMaterial.SetFloat("_OutlineWidth", outlineWidth);

        //If this is a drop shadow-esque outline style (size > 0), make main text ours match it
        if (outlineWidth > 0f)
        {
            text.faceColor = outline.color;
            text.fontMaterial.SetColor(ShaderUtilities.ID_OutlineColor, outline.color);
        }

        // Y is negated, so a positive offsetY moves the layer down in Unity's y-up UI space.
        Vector2 currentOffset = new Vector2(outline.offsetX, -outline.offsetY);
        if (rectTransform != null)
        {
            rectTransform.anchoredPosition = currentOffset - parentOffset;
        }
        parentOffset = currentOffset;

        // Makes TMP re-read the changed properties and rebuild the text.
        text.havePropertiesChanged = true;
        text.UpdateFontAsset();
    }

    private void OnEnable()
    {
        RenpyGraphicsSettings.Instance.ResolutionChangedEvent += OnResolutionChanged;
    }

    private void OnDisable()
    {
		// Guarded because the settings instance can be null when this is disabled.
		if(RenpyGraphicsSettings.Instance != null)
			RenpyGraphicsSettings.Instance.ResolutionChangedEvent -= OnResolutionChanged;
    }

    private void OnDestroy()
    {
        outlineTexts.Clear();
        // Materials made with new Material are not freed with the GameObject, so each tracked
        // clone is destroyed here.
        foreach (Material clonedMaterial in m_SubMeshMaterials.Values)
        {
            if (clonedMaterial != null)
            {
                Destroy(clonedMaterial);
            }
        }
        m_SubMeshMaterials.Clear();
        mainText = null;
    }

    private void OnResolutionChanged()
    {
        // Waits until outlines have been set and the rect transform is cached, because
        // ApplyOutlines dereferences both.
        if (outlines != null && mainTextRectTransform != null)
        {
            ApplyOutlines();
        }
    }
}
