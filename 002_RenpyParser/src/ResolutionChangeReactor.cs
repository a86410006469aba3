/*
 * Keeps its own GameObject selected every frame for the requested number of seconds, started only
 * under keyboard or controller input; -1 means idle.
 */
using UnityEngine;
using RenpyParser;

public class ResolutionChangeReactor : MonoBehaviour 
{
	private float forceSelectedTimer = -1;

	public void ForceCurrentSelected(float timeToForceSelected)
	{
		if (Renpy.Input.CurrentInputModalityIsKeyboardOrController)
		{
			forceSelectedTimer = timeToForceSelected;
		}
	}

	public void Update()
	{
		if (forceSelectedTimer < 0)
		{
			return;
		}

		forceSelectedTimer -= Time.deltaTime;
		UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(gameObject);
	}
}
