using UnityEngine;

/// <summary>
/// Adds a SaveGameManager to its own GameObject when the scene has none.
/// </summary>
public class SaveGameManagerHelper : MonoBehaviour
{
	void Start()
	{
		if(!SaveGameManager.Exists())
		{
			gameObject.AddComponent(typeof(SaveGameManager));
		}
	}
}
