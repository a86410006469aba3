/*
 * Turns a slash-separated path into a row of breadcrumb entries. SetPath splits the string and
 * writes each segment into a pooled FilePathEntry, creating entries only when the pool is too
 * small. It marks the last segment as current, then enables the first children up to the segment
 * count and forces a layout rebuild.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class FilePathList : MonoBehaviour
{
    public GameObject FileEntryPrefab;
    public GameObject DividerPrefab;

    List<FilePathEntry> m_FilePathEntries = new List<FilePathEntry>();

    public void SetPath(string currentPath)
    {
        if (currentPath.Length == 0)
        {
            SetPathAndDividersActive(0);

            LayoutRebuilder.ForceRebuildLayoutImmediate(transform as RectTransform);
            return;
        }

        int index = 0;

        // Example: "a/b" yields "a" and "b" with index ending at 2. A trailing slash adds no empty
        // segment, but a leading or doubled slash does.
        for (int i = 0; i < currentPath.Length;)
        {
            int find = currentPath.IndexOf('/', i);
            if (find == -1)
                find = currentPath.Length;
            string name = currentPath.Substring(i, find - i);
            i = find + 1;

            SetPathName(name, index);

            ++index;
        }

        SetCurrentPath(index);

        SetPathAndDividersActive(index);

        LayoutRebuilder.ForceRebuildLayoutImmediate(transform as RectTransform);
    }

    void SetPathName(string name, int index)
    {
        // The pool only grows. Entries beyond the current path are kept and hidden later rather
        // than destroyed.
        while (index >= m_FilePathEntries.Count)
        {
            GameObject newEntry = Instantiate(FileEntryPrefab, transform);
            (newEntry.transform as RectTransform).pivot = new Vector2(0.0f, 0.5f);

            m_FilePathEntries.Add(newEntry.GetComponent<FilePathEntry>());
        }

        m_FilePathEntries[index].SetFolderName(name);
    }

    void SetCurrentPath(int pathCount)
    {
        var currentIndex = pathCount - 1;
        for (int i = 0; i < pathCount; ++i)
        {
            m_FilePathEntries[i].SetCurrentFolder(i == currentIndex);
        }
    }

    void SetPathAndDividersActive(int pathCount)
    {
        int childCount = transform.childCount;
        for (int i = 0; i < childCount; ++i)
        {
            // This counts raw transform children, not pool entries, so child order decides
            // visibility. With a count of 2, children 0 through 2 are shown. A count of 0 hides
            // everything.
            transform.GetChild(i).gameObject.SetActive(i <= pathCount && pathCount > 0);
        }
    }
}
