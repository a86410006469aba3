/*
 * Holds the speaker and dialogue text fields for one history row.
 */
using UnityEngine;

public class RenpyHistoryMenuEntry : MonoBehaviour
{
	public TMPro.TextMeshProUGUI WhoText;

	public TMPro.TextMeshProUGUI WhatText;
}
