/*
 * Holds references to the jukebox bottom bar's four action buttons; it has no behaviour of its
 * own.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class JukeboxBottomBarComponent : MonoBehaviour
{
    public AppActionButtonExtension SwitchPlaylistButton;
    public AppActionButtonExtension RemoveFromPlaylistButton;
    public AppActionButtonExtension AddToPlaylistButton;
    public AppActionButtonExtension PlayButton;
}
