using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.IO;

/// <summary>
/// All stats relating to one showing of a single dialogue.
/// </summary>
[Serializable]
public class RenpyHistoryEntry
{
    /// <summary>
    /// Person who's dialogue this is.
    /// </summary>
    public string who { get; }

    /// <summary>
    /// What dialogue they said.
    /// </summary>
    public string what { get; }

    /// <summary>
    /// If the dialogue is of the YTL variety, this is the variable id.
    /// </summary>
    public int whatID { get; }

    /// <summary>
    /// Label holding this dialogue.
    /// </summary>
    public string label { get; }

    public RenpyHistoryEntry(string inWho, string inWhat, string inLabel)
    {
        who = inWho;
        what = inWhat;
        label = inLabel;
    }

    public RenpyHistoryEntry(string inWho, int inWhat, string inLabel)
    {
        who = inWho;
        whatID = inWhat;
        label = inLabel;
    }
}

/// <summary>
/// Manages a history of dialogue to be shown in the history window.
/// </summary>
[Serializable]
public class RenpyHistoryManager {
    /// <summary>
    /// Max number of entries to keep in the history list.
    /// </summary>
    public const int k_MaxHistoryLinesToRecord = 50;

    /// <summary>
    /// Current manager's cached history.
    /// </summary>
    private Queue<RenpyHistoryEntry> m_HistoryLines = new Queue<RenpyHistoryEntry>(k_MaxHistoryLinesToRecord);

    /// <summary>
    /// Scratch list for manipulating entries.
    /// </summary>
    private List<RenpyHistoryEntry> m_ScratchLines = new List<RenpyHistoryEntry>(k_MaxHistoryLinesToRecord);

    /// <summary>
    /// Public accessor for the manager's current history.
    /// </summary>
    public Queue<RenpyHistoryEntry> HistoryLines {
        get {
            return m_HistoryLines;
        }
    }

    /// <summary>
    /// Adds a given set of history lines.
    /// Poppoing off the first index if adding the new entry would exceed the max history record count.
    /// </summary>
    /// <param name="who">Who said these lines.</param>
    /// <param name="what">The lines being transcribed.</param>
    public void AddHistoryEntry(string who, string what, string label) {
        m_HistoryLines.Enqueue(new RenpyHistoryEntry(who, what, label));
        if (m_HistoryLines.Count > k_MaxHistoryLinesToRecord) {
            m_HistoryLines.Dequeue();
        }
    }

    public void AddHistoryEntry(string who, int what, string label)
    {
        m_HistoryLines.Enqueue(new RenpyHistoryEntry(who, what, label));
        if (m_HistoryLines.Count > k_MaxHistoryLinesToRecord)
        {
            m_HistoryLines.Dequeue();
        }
    }

    /// <summary>
    /// Reset the manager's history list.
    /// </summary>
    public void ClearHistoryList() {
        m_HistoryLines.Clear();
    }

    /// <summary>
    /// Pop the last history entry off of history list.
    /// </summary>
    public void Pop() {
        m_ScratchLines.Clear();
        m_ScratchLines.AddRange(m_HistoryLines);
        ClearHistoryList();
        for (int i = 0; i < m_ScratchLines.Count - 1; i++) {
            m_HistoryLines.Enqueue(m_ScratchLines[i]);
        }
        m_ScratchLines.Clear();
    }

    /// <summary>
    /// Pop a certain amount of history entries from the end of the cached history list.
    /// </summary>
    /// <param name="n">Amount</param>
    public void PopLast(int n) {
        m_ScratchLines.Clear();
        m_ScratchLines.AddRange(m_HistoryLines);
        ClearHistoryList();
        for (int i = 0; i < m_ScratchLines.Count - n; i++) {
            m_HistoryLines.Enqueue(m_ScratchLines[i]);
        }
        m_ScratchLines.Clear();
    }

    /// <summary>
    /// Sets the last history entry's lines.
    /// </summary>
    /// <param name="history">New lines.</param>
    public void SetLast(string history) {
        m_ScratchLines.Clear();
        for (int i = m_HistoryLines.Count - 1; i > 0; i--) {
            m_ScratchLines.Add(m_HistoryLines.Dequeue());
        }
        RenpyHistoryEntry last = m_HistoryLines.Dequeue();
        m_ScratchLines.Add(new RenpyHistoryEntry(last.who, history, last.label));
        ClearHistoryList();
        for (int i = 0; i < m_ScratchLines.Count; i++) {
            m_HistoryLines.Enqueue(m_ScratchLines[i]);
        }
        m_ScratchLines.Clear();
    }

    /// <summary>
    /// Save history to file.
    /// </summary>
    /// <param name="stream">Save file stream.</param>
    /// <param name="formatter">The save file formatter.</param>
    public void Save(Stream stream, IFormatter formatter) {
        formatter.Serialize(stream, m_HistoryLines);
    }

    /// <summary>
    /// Load history from file.
    /// </summary>
    /// <param name="stream">Save file stream.</param>
    /// <param name="formatter">The save file formatter.</param>
    public void Load(Stream stream, IFormatter formatter) {
        m_HistoryLines = (Queue<RenpyHistoryEntry>)formatter.Deserialize(stream);
    }
}
