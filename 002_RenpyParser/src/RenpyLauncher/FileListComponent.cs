using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
#if UNITY_EDITOR
using UnityEditor;
#endif

namespace RenpyLauncher {
    public class FileListComponent : MonoBehaviour, IPointerClickHandler
    {
        public CanvasGroup FileListCanvasGroup;
        public ScrollRect FileBrowserScrollView;
        public RectTransform FileBrowserList;
        public Image FileBrowserListFade;
        public FileBrowserApp FileBrowserApp;
        public void OnPointerClick(PointerEventData eventData) {
            FileBrowserApp.ClearItemSelection();
        }
    }
}
