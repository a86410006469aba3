/*
 * Renders poem text from localised Ren'Py line tables onto a single-page or double-page paper
 * layout, and builds an output image file name for each language. Awake must run first: it loads
 * one Lines asset per configured language, skipping Chinese, and fills the lookup tables that the
 * getters read. The double-page fit splits the body at escaped blank-line markers and moves
 * paragraphs onto the right page once the left page overflows. File names combine the poem name,
 * an optional postfix and a language tag inside a folder under the project's data path.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using RenPyParser;
using RenpyParser;
using RenPyParser.AssetManagement;
using RenPyParser.VGPrompter.DataHolders;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class PoemCreationApp : MonoBehaviour
{
    public enum ParagraphProcessingType
    {
        AX_MONIKA,
        FINAL_MESSAGE,
        END_CLEARALL,
        NONE
    }
    
    /// <summary>
    /// One output variant; filePostfix goes into the generated file name, and a blank postfix means
    /// none.
    /// </summary>
    [System.Serializable]
    public class OutputImageData
    {
        public Vector2Int resolution;
        public string filePostfix;
    }

    public Camera mainCamera;
    public Sprite singlePageImage;
    public Sprite doublePageImage;
    public TMP_FontAsset[] fonts;
    public SupportedLanguages supportedLanguages;
    [Space]
    public OutputImageData[] outputImageData;
    [Space]
    public Image backgroundImage;
    public PoemCreationTextHolder singleTextParent;
    public TextMeshProUGUI singlePageTitleText;
    public TextMeshProUGUI singlePageBodyText;
    public PoemCreationTextHolder doubleTextParent;
    public TextMeshProUGUI doublePageTitleText;
    public TextMeshProUGUI doublePageBodyTextLeft;
    public TextMeshProUGUI doublePageBodyTextRight;
    
    /// <summary>
    /// Filled in Awake and keyed by language; the dictionary indexers in the getters throw
    /// KeyNotFoundException for a language that was skipped, such as Chinese, or was never
    /// configured.
    /// </summary>
    private IDictionary<ExtendedSystemLanguage, Lines> localisations;
    private IDictionary<ExtendedSystemLanguage, string> languageToTag;
    private PoemCreationSplitPoem[] splitters;

    public void Awake()
    {
        splitters = GetComponentsInChildren<PoemCreationSplitPoem>();
        backgroundImage.sprite = singlePageImage;
        localisations = new Dictionary<ExtendedSystemLanguage, Lines>();
        languageToTag = new Dictionary<ExtendedSystemLanguage, string>();
        // Dictionary.Add throws if the supported list names the same language twice.
        foreach (SupportedLanguages.SystemLanguageToRenpyLanguage transform in supportedLanguages.Languages)
        {
            if (transform.Language != ExtendedSystemLanguage.Chinese)
            {
                localisations.Add(transform.Language, GetLines(transform.RenpyLanguagePostfix));
                languageToTag.Add(transform.Language, transform.RenpyLanguagePostfix);
            }
        }
    }
    
    public void GenerateScreenshots(
        string poemName, 
        string titleKey,
        string bodyKey,
        string titleLabel,
        string bodyLabel,
        HashSet<ExtendedSystemLanguage> languagesToGenerate,
        ParagraphProcessingType ppt)
    {
        // Runs the generation as a coroutine on this component, so it spans frames and stops if
        // the GameObject is deactivated or destroyed.
        StartCoroutine(GenerateScreenshotsCoroutine(poemName, titleKey, bodyKey, titleLabel, bodyLabel, languagesToGenerate, ppt));
    }

    private IEnumerator GenerateScreenshotsCoroutine(
        string poemName, 
        string titleKey, 
        string bodyKey, 
        string titleLabel, 
        string bodyLabel, 
        HashSet<ExtendedSystemLanguage> languagesToGenerate,
        ParagraphProcessingType ppt)
    {
        yield return null;
    }
	
	public string GetFileName(string poemName, string languageTag, OutputImageData imageData)
        {
            // A null, empty or whitespace-only postfix drops that segment: poem "p" with tag "t"
            // gives "p_t.png", while postfix "hd" gives "p_hd_t.png".
            if (imageData.filePostfix == null || string.IsNullOrEmpty(imageData.filePostfix) ||
                string.IsNullOrWhiteSpace(imageData.filePostfix))
            {
                return poemName + "_" + languageTag + ".png";
            }
            else
            {
                return poemName + "_" + imageData.filePostfix + "_" + languageTag + ".png";
            }
        }
        
	public Dictionary<int, string>.ValueCollection GetEnglishStringsInLabel(string label)
	{
		 return localisations[ExtendedSystemLanguage.English].GetAllStringsInLabel(label);
	}

	public string GetTranslatedString(ExtendedSystemLanguage language, string key, string label)
	{
		 return localisations[language].GetLocalisedString(key, LocalisedStringPostProcessing.ReplaceLineBreaks, label);
	}

    private void FitToSinglePaper(
        Lines lines,
        string poemTitle,
        string titleLabel,
        string bodyKey,
        string bodyLabel)
    {
        singleTextParent.gameObject.SetActive(true);
        doubleTextParent.gameObject.SetActive(false);
        backgroundImage.sprite = singlePageImage;
        singlePageTitleText.text = lines.GetLocalisedString(poemTitle, LocalisedStringPostProcessing.ReplaceLineBreaks, titleLabel);
        singlePageBodyText.text = lines.GetLocalisedString(bodyKey, LocalisedStringPostProcessing.ReplaceLineBreaks, bodyLabel);
    }

	private void FitToDoublePaper(
		Lines lines,
		string poemTitle,
		string titleLabel,
		string bodyKey,
		string bodyLabel)
    {
        singleTextParent.gameObject.SetActive(false);
        doubleTextParent.gameObject.SetActive(true);
        backgroundImage.sprite = doublePageImage;
        
        doublePageTitleText.text = lines.GetLocalisedString(poemTitle, LocalisedStringPostProcessing.ReplaceLineBreaks, titleLabel);
        // The body is fetched without line-break processing so the literal backslash-n pairs
        // survive as paragraph separators; ReplaceNewlines turns them into real line breaks later.
        string[] paragraphs = lines.GetLocalisedString(bodyKey, LocalisedStringPostProcessing.None, bodyLabel)
	        .Split(new string[] { "\\n\\n" }, System.StringSplitOptions.None);

        // Grows the left page one paragraph at a time and stops at the first count that overflows.
        // With three paragraphs that overflow at i = 1, the left page gets paragraph 0 and the
        // right page gets paragraphs 1 and 2. If even the first paragraph overflows, the left page
        // ends up empty. If nothing overflows, the left page holds everything and the right page's
        // text is left unchanged.
        for (int i = 0; i < paragraphs.Length; i++)
        {
	        doublePageBodyTextLeft.text = JoinAndReplaceNewLines(paragraphs, 0, i + 1);

	        if (IsTextTruncated(doublePageBodyTextLeft))
	        {
		        doublePageBodyTextLeft.text = JoinAndReplaceNewLines(paragraphs, 0, i);
		        doublePageBodyTextRight.text = JoinAndReplaceNewLines(paragraphs, i, paragraphs.Length - i);
		        break;
	        }
        }
    }

    /**
     * <summary>Joins selected strings with \n\n, then proceeds to replace newline characters</summary>
     */
    private string JoinAndReplaceNewLines(
	    string[] strings, 
	    int start, 
	    int count) => ReplaceNewlines(
		    string.Join(
				    "\\n\\n",
				    strings,
				    start,
				    count));

    private bool IsTextTruncated(TextMeshProUGUI text)
    {
	    // Forces TextMeshPro to lay out the new text now, so isTextTruncated reflects it within
	    // the same frame.
	    text.ForceMeshUpdate();
	    return text.isTextTruncated;
    }

    /// <summary>
    /// Turns each two-character backslash-n sequence into a real line break.
    /// </summary>
    private string ReplaceNewlines(string str) => str.Replace("\\n", "\n");

    private string GetFullFileName(string poemName, string languageTag, OutputImageData imageData) =>
	    GetScreenshotDirectory() + GetFileName(poemName, languageTag, imageData);
    

    private string GetScreenshotDirectory()
    {
	    char sep = Path.DirectorySeparatorChar;
	    // Ends with a separator so that GetFullFileName can append the file name directly.
	    return $"{Application.dataPath}{sep}LauncherAssets{sep}GalleryImages{sep}GeneratedPoems{sep}";
    }
    
    private Lines GetLines(string languageCode)
    {
	    // Loads the asset bundle named "lang" plus the code, then the Lines asset whose path ends
	    // in that same code.
	    return ActiveAssetBundles
		    .PerformLoadBundle("lang" + languageCode)
		    .LoadAsset<Lines>($"Assets/DDLC/ScriptableObjects/Lines_{languageCode}.asset");
    }
}
