using UnityEngine;

/// <summary>
/// Common material location. Access it through RenpyMaterials.Instance.{field}
/// </summary>
public class RenpyMaterials : MonoBehaviour
{ 
    private static RenpyMaterials s_Instance;
    public static RenpyMaterials Instance => s_Instance;
    /// <summary>
    /// Sprite that is not tinted, additive
    /// </summary>
    public Material AdditiveSprite;
    /// <summary>
    /// Sprite that is by default not tinted, but can be tinted
    /// </summary>
    public Material Sprite;
    /// <summary>
    /// Canvas that dissolves the screen using eneity set argument dissolve
    /// </summary>
    public GameObject Dissolve;
    /// <summary>
    /// Canvas that dissolve the screen between images using enetity arguments: imageY, imageX, dissolve
    /// </summary>
    public GameObject ImageDissolve;
    /// <summary>
    /// Material to invert textures
    /// </summary>
    public Material Invert;
    /// <summary>
    /// A prefab that has a UI image that can be tinted (faster than tinting a material)
    /// </summary>
    public GameObject Solid;
    /// <summary>
    /// Uses the topmost text instance, which will draw the game text if a line containing text is currently evaluating
    /// </summary>
    public GameObject TextCanvas;
    /// <summary>
    /// Custom shader to add logic for stationary image animations from Ren'Py
    /// </summary>
    public GameObject AnimatedMask;

    private void Awake()
    {
        if (s_Instance != null)
        {
            throw new System.Exception(
                "Static instance already assigned");
        }

        s_Instance = this;
    }

    private void OnDestroy()
    {
        if (s_Instance == this)
        {
            s_Instance = null;
        }
    }
}
