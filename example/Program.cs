// Plays Unity's part on the stand-in: builds a scene in the editor, saves a game, changes scene and
// loads it back, then calls the Domob bridge as an Android device would.
using System;
using UnityEngine;

/// <summary>
/// BuildScene lists its three public fields by name for saving; target, a GameObject, is saved as a
/// reference rather than as text.
/// </summary>
public class Unit : MonoBehaviour
{
	public int level;
	public string title;
	public GameObject target;
}

public class Program
{
	/// <summary>
	/// Each BuildScene call resets this, so after the rebuild it is the new scene's player saver.
	/// </summary>
	static GameDataSaver player;

	static void BuildScene()
	{
		Application.isPlaying = false;
		SaveGameManager manager = (SaveGameManager)new GameObject("Save Game Manager").AddComponent(typeof(SaveGameManager));
		GameObject enemy = new GameObject("Enemy");
		enemy.AddComponent(typeof(Unit));
		enemy.AddComponent(typeof(GameDataSaver));
		// FindObjectsOfType skips inactive objects, so the template never shows up among scene
		// objects and survives the later clear-out; only its clones do.
		enemy.SetActive(false);
		manager.prefabs = new GameObject[] { enemy };
		// The enemy template gives "Assets/Prefabs/Enemy.prefab".
		manager.getAssetPath = delegate(UnityEngine.Object o) { return "Assets/Prefabs/" + o.name + ".prefab"; };
		manager.OnDrawGizmos();

		GameObject go = new GameObject("Player");
		go.AddComponent(typeof(Unit));
		player = (GameDataSaver)go.AddComponent(typeof(GameDataSaver));
		ComponentMemberList list = new ComponentMemberList();
		list.name = "Unit";
		list.members = new string[] { "level", "title", "target" };
		player.componentsToSave = new ComponentMemberList[] { list };
		player.Start();
		Application.isPlaying = true;
	}

	static void Main(string[] args)
	{
		string profile = args.Length > 0 ? args[0] : "player1";
		// int.Parse throws if the second argument is not a whole number.
		int slot = args.Length > 1 ? int.Parse(args[1]) : 1;

		BuildScene();
		SaveGameManager.instance.SendMessage("Start");
		// The clone is named "Enemy(Clone)" and its saver's Start registers it; the tests expect
		// such a clone to be marked dynamic.
		GameObject enemy = (GameObject)UnityEngine.Object.Instantiate(SaveGameManager.instance.prefabs[0]);
		((GameDataSaver)enemy.GetComponent(typeof(GameDataSaver))).Start();
		Unit unit = (Unit)player.gameObject.GetComponent(typeof(Unit));
		unit.level = 12;
		unit.title = "Knight";
		unit.target = enemy;
		// PlayerPrefs lives in memory here, so each run prints False before the first Save.
		Console.WriteLine("SaveGameExists: " + SaveGameManager.SaveGameExists(profile, slot));
		SaveGameManager.instance.Save(profile, slot);
		Console.WriteLine("Saved " + profile + " slot " + slot + ": level " + unit.level + ", title " + unit.title + ", target " + unit.target.name);
		Console.WriteLine("SaveGameExists: " + SaveGameManager.SaveGameExists(profile, slot) + ", progress: " + SaveGameManager.instance.GetProgress());

		// Overwritten so the values printed after loading can only have come from the save.
		unit.level = 1;
		unit.title = "Peasant";
		unit.target = null;
		foreach(UnityEngine.Object go in UnityEngine.Object.FindObjectsOfType(typeof(GameObject)))
			UnityEngine.Object.DestroyImmediate(go);
		// These settings make the next manager Start load this profile and slot.
		SaveGameMaster.SetActiveProfile(profile);
		SaveGameMaster.saveGameNum = slot;
		SaveGameMaster.saveGameLoaded = true;
		BuildScene();
		SaveGameManager.instance.CallWhenDoneLoading(delegate { Console.WriteLine("Done loading"); });
		SaveGameManager.instance.SendMessage("Start");

		unit = (Unit)player.gameObject.GetComponent(typeof(Unit));
		GameDataSaver respawned = null;
		// If no dynamic saver was respawned, respawned stays null and the comparison below throws.
		foreach(GameDataSaver s in UnityEngine.Object.FindObjectsOfType(typeof(GameDataSaver)))
		{
			if(s.IsDynamic)
				respawned = s;
		}
		Console.WriteLine("Restored: level " + unit.level + ", title " + unit.title + ", target " + unit.target.name);
		Console.WriteLine("Reference points at the respawned enemy: " + (unit.target == respawned.gameObject));

		Application.platform = RuntimePlatform.Android;
		// At 320 dpi the tests expect a density of 2.
		Screen.dpi = 320;
		DomobAndroid.init("example-publisher-id");
		DomobAndroid.createBanner(DomobAndroid.BannerSize.INLINE_SIZE_300X250, 10.6f, 48.2f);
		DomobAndroid.hideBanner(true);
		DomobAndroid.destroyBanner();
		Console.WriteLine("Screen density: " + DomobAndroid.getScreenDensity());
	}
}
