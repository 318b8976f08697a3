/*
 * Tests SaveGameManager and GameDataSaver against the in-memory scene and PlayerPrefs: the keys a
 * save writes, what a load restores, how references relink, registration, progress, editor setup
 * and the DomobAndroid calls. xUnit builds a new class instance per test, and its constructor
 * empties the scene and resets the Application flags. PlayerPrefs is never cleared, so each saving
 * test uses its own profile. Parallel runs are off because the scene, PlayerPrefs,
 * SaveGameManager.instance and SaveGameMaster are static.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Has one member of each kind GameDataSaver treats differently: int and string go through Convert,
/// target and buddy are single references, and parts and team are reference arrays.
/// </summary>
public class Stats : MonoBehaviour
{
	public int health;
	public string label;
	public GameObject target;
	public Stats buddy;
	public Component[] parts;
	public Stats[] team;
}

public class SaveGameTests
{
	SaveGameManager manager;
	GameDataSaver player;
	GameDataSaver door;
	GameObject prefab;

	public SaveGameTests()
	{
		ClearScene();
		// Reset because the editor and DomobAndroid tests change these flags.
		Application.isEditor = false;
		Application.isPlaying = true;
		Application.platform = RuntimePlatform.LinuxPlayer;
	}

	static void ClearScene()
	{
		// Only active objects are found, so inactive Enemy prefabs from earlier builds remain in
		// the scene list but stay invisible to FindObjectsOfType.
		foreach(UnityEngine.Object go in UnityEngine.Object.FindObjectsOfType(typeof(GameObject)))
			UnityEngine.Object.DestroyImmediate(go);
	}

	static GameDataSaver NewSavable(string name)
	{
		GameObject go = new GameObject(name);
		// Stats is added before GameDataSaver, so its component index is 1, which the reference
		// test expects after the tab.
		go.AddComponent(typeof(Stats));
		GameDataSaver saver = (GameDataSaver)go.AddComponent(typeof(GameDataSaver));
		ComponentMemberList list = new ComponentMemberList();
		list.name = "Stats";
		list.members = new string[] { "health", "label", "target", "buddy", "parts", "team" };
		saver.componentsToSave = new ComponentMemberList[] { list };
		return saver;
	}

	static Stats StatsOf(GameDataSaver saver)
	{
		return (Stats)saver.gameObject.GetComponent(typeof(Stats));
	}

	// An indexed player, registered through its Start, an unindexed door and an inactive Enemy prefab.
	void BuildScene()
	{
		manager = (SaveGameManager)new GameObject("Save Game Manager").AddComponent(typeof(SaveGameManager));
		prefab = NewSavable("Enemy").gameObject;
		// Inactive, so the prefab is never found as a scene object; its Instantiate copies start
		// active and are found.
		prefab.SetActive(false);
		manager.prefabs = new GameObject[] { prefab };
		manager.prefabNames = new string[] { "Enemy" };
		player = NewSavable("Player");
		player.Start();
		door = NewSavable("Door");
	}

	GameDataSaver Spawn()
	{
		// Instantiate names the copy "Enemy(Clone)" and sends Awake before Start registers it;
		// FindSpawned relies on that name.
		GameDataSaver enemy = (GameDataSaver)((GameObject)UnityEngine.Object.Instantiate(prefab)).GetComponent(typeof(GameDataSaver));
		enemy.Start();
		return enemy;
	}

	// Saves a scene whose player points at a spawned enemy, then builds the scene anew.
	void SaveAndChangeScene(string profile, int slot)
	{
		BuildScene();
		manager.SendMessage("Start");
		GameDataSaver enemy = Spawn();
		StatsOf(enemy).health = 3;
		StatsOf(player).health = 5;
		StatsOf(player).label = "hero";
		// The player points at the enemy's GameObject and Stats and at arrays that mix enemy and
		// door parts, so a load must relink to a respawned enemy and to the rebuilt door.
		StatsOf(player).target = enemy.gameObject;
		StatsOf(player).buddy = StatsOf(enemy);
		StatsOf(player).parts = new Component[] { StatsOf(enemy), StatsOf(door) };
		StatsOf(player).team = new Stats[] { StatsOf(door) };
		StatsOf(door).label = "open";
		manager.Save(profile, slot);
		// After the rebuild, player, door and prefab are new objects with default values, so
		// anything a load sets can only come from the save.
		ClearScene();
		BuildScene();
	}

	static GameDataSaver FindSpawned()
	{
		foreach(GameDataSaver s in UnityEngine.Object.FindObjectsOfType(typeof(GameDataSaver)))
		{
			if(s.gameObject.name == "Enemy(Clone)")
				return s;
		}
		return null;
	}

	[Fact]
	public void SaveWritesEveryKindOfObjectAndRestoresTimeScale()
	{
		BuildScene();
		manager.SendMessage("Start");
		GameDataSaver enemy = Spawn();
		StatsOf(enemy).health = 3;
		// The expected "7" shows the callback runs before values are written; the 0.5 time scale
		// is expected back afterwards.
		manager.CallBeforeSave(delegate { StatsOf(player).health = 7; });
		Time.timeScale = 0.5f;

		manager.Save("save", 1);

		Assert.Equal(0.5f, Time.timeScale);
		// Registered objects are keyed by number ("save.1.0"), spawned ones by "dyn" and a number,
		// and the unregistered door by its name, listed under "save.1.named0".
		Assert.Equal("Player", PlayerPrefs.GetString("save.1.0.name"));
		Assert.Equal(player.ObjGUID.ToString(), PlayerPrefs.GetString("save.1.0.guid"));
		Assert.Equal("7", PlayerPrefs.GetString("save.1.0.Stats.health"));
		Assert.Equal("Enemy", PlayerPrefs.GetString("save.1.dyn0.name"));
		Assert.Equal("3", PlayerPrefs.GetString("save.1.dyn0.Stats.health"));
		Assert.Equal("save.1.Door", PlayerPrefs.GetString("save.1.named0"));
		Assert.Equal(door.ObjGUID.ToString(), PlayerPrefs.GetString("save.1.Door.guid"));
		Assert.NotEqual(Guid.Empty, door.ObjGUID);
	}

	[Fact]
	public void LoadRestoresValuesRespawnsAndRelinksReferences()
	{
		SaveAndChangeScene("load", 1);
		manager.SendMessage("Start");

		manager.Load("load", 1);

		GameDataSaver enemy = FindSpawned();
		Assert.Equal(5, StatsOf(player).health);
		Assert.Equal("hero", StatsOf(player).label);
		Assert.Equal("open", StatsOf(door).label);
		Assert.Equal(3, StatsOf(enemy).health);
		// Assert.Same checks identity, so references must point at the respawned enemy's own
		// objects.
		Assert.Same(enemy.gameObject, StatsOf(player).target);
		Assert.Same(StatsOf(enemy), StatsOf(player).buddy);
		Assert.Equal(new Component[] { StatsOf(enemy), StatsOf(door) }, StatsOf(player).parts);
		Assert.Equal(new Stats[] { StatsOf(door) }, StatsOf(player).team);
	}

	[Fact]
	public void StartLoadsTheMastersSlotThenCallsBackOnce()
	{
		SaveAndChangeScene("start", 2);
		SaveGameMaster.SetActiveProfile("start");
		SaveGameMaster.saveGameNum = 2;
		SaveGameMaster.saveGameLoaded = true;
		ArrayList seen = new ArrayList();
		// Records the player's health at call time, which shows whether the load had finished.
		manager.CallWhenDoneLoading(delegate { seen.Add(StatsOf(player).health); });

		manager.SendMessage("Start");

		Assert.Equal(new int[] { 5 }, seen.ToArray(typeof(int)));
		Assert.False(SaveGameMaster.saveGameLoaded);
		Assert.True(manager.RestoredGame);
		Assert.True(manager.Initialized);
		Assert.NotNull(FindSpawned());
		// Once loading is done, a new callback is expected to run at once, making the count 2.
		manager.CallWhenDoneLoading(delegate { seen.Add(0); });
		Assert.Equal(2, seen.Count);
	}

	[Fact]
	public void SaveGameExistsOnlyAfterASaveToThatSlot()
	{
		BuildScene();
		Assert.False(SaveGameManager.SaveGameExists("exists", 1));
		manager.Save("exists", 1);
		Assert.True(SaveGameManager.SaveGameExists("exists", 1));
		Assert.False(SaveGameManager.SaveGameExists("exists", 2));
	}

	[Fact]
	public void RegistrationGivesSlotsDropsDuplicatesAndRemoves()
	{
		BuildScene();
		GameDataSaver other = NewSavable("Other");
		// A new saver gets the next number, an already registered one gets its own back (the
		// player, 1), and a second saver on the same GameObject gets 0 and is expected to be
		// removed.
		Assert.Equal(2, manager.AddSaveObject(other));
		Assert.Equal(1, manager.AddSaveObject(player));
		GameDataSaver second = (GameDataSaver)player.gameObject.AddComponent(typeof(GameDataSaver));
		Assert.Equal(0, manager.AddSaveObject(second));
		Assert.Single(player.gameObject.GetComponents(typeof(GameDataSaver)));
		GameDataSaver enemy = Spawn();
		Assert.True(enemy.IsDynamic);

		// With the player and the enemy removed, Other is expected to move to number 0 and no
		// dynamic entry to be written.
		manager.RemoveSaveObject(player);
		manager.RemoveSaveObject(enemy);
		manager.Save("register", 1);

		Assert.Equal("Other", PlayerPrefs.GetString("register.1.0.name"));
		Assert.False(PlayerPrefs.HasKey("register.1.1.name"));
		Assert.False(PlayerPrefs.HasKey("register.1.dyn0.name"));
	}

	[Fact]
	public void DynamicChildrenAreFoundWhenReferencesResolve()
	{
		BuildScene();
		GameDataSaver child = NewSavable("Child");
		// The child is never registered, so it gets a GUID by hand; after AddDynamicChildren, Load
		// finds it again for the reference.
		child.ObjGUID = Guid.NewGuid();
		StatsOf(player).target = child.gameObject;
		manager.Save("children", 1);
		StatsOf(player).target = null;

		manager.AddDynamicChildren(new ArrayList { child });
		manager.Load("children", 1);

		Assert.Same(child.gameObject, StatsOf(player).target);
	}

	[Fact]
	public void DestroyedPersistentObjectsAreDroppedOnSaveAndLoad()
	{
		BuildScene();
		// Four unregistered savers are picked up by the manager's Start; the two destroyed before
		// the save leave no keys.
		GameDataSaver[] named = new GameDataSaver[4];
		for(int i=0;i<4;i++)
			named[i] = NewSavable("P" + i);
		manager.SendMessage("Start");
		StatsOf(named[3]).health = 9;
		UnityEngine.Object.DestroyImmediate(named[0].gameObject);
		UnityEngine.Object.DestroyImmediate(named[1].gameObject);

		manager.Save("destroyed", 1);

		Assert.False(PlayerPrefs.HasKey("destroyed.1.P0.name"));
		Assert.False(PlayerPrefs.HasKey("destroyed.1.P1.name"));
		// Destroying P2 after the save must not stop Load from restoring P3's health from 1 back
		// to 9.
		UnityEngine.Object.DestroyImmediate(named[2].gameObject);
		StatsOf(named[3]).health = 1;
		manager.Load("destroyed", 1);
		Assert.Equal(9, StatsOf(named[3]).health);
	}

	[Fact]
	public void ReferenceIdsRoundTripAndResolveOnLoad()
	{
		BuildScene();
		manager.SendMessage("Start");
		manager.Save("refs", 1);
		EZReferenceID goRef = manager.GetGOEZRef(player.gameObject);
		EZReferenceID compRef = manager.GetComponentEZRef(StatsOf(door));
		Assert.Equal(player.ObjGUID, goRef.objGUID);
		Assert.Equal(0, goRef.componentIndex);
		// Reference text is the GUID in "N" form, 32 hex digits without dashes, then a tab and the
		// component index.
		Assert.Equal(door.ObjGUID.ToString("N") + "\t1", compRef.ToString());
		EZReferenceID read = new EZReferenceID(compRef.ToString());
		Assert.Equal(door.ObjGUID, read.objGUID);
		Assert.Equal(1, read.componentIndex);
		// Text without a tab is expected to give an empty GUID.
		Assert.Equal(Guid.Empty, new EZReferenceID(door.ObjGUID.ToString("N")).objGUID);

		GameObject before = new GameObject("Before");
		StatsOf(player).target = before;
		// A reference to an unknown GUID leaves target at its current object, while a known one
		// sets buddy to the door's Stats during Load.
		manager.AddEZRef(typeof(Stats).GetField("target"), new EZReferenceID(Guid.NewGuid(), 0), StatsOf(player));
		manager.AddEZRef(typeof(Stats).GetField("buddy"), compRef, StatsOf(player));
		manager.Load("refs", 1);

		Assert.Same(before, StatsOf(player).target);
		Assert.Same(StatsOf(door), StatsOf(player).buddy);
	}

	[Fact]
	public void ProgressIsTheShareOfObjectsHandled()
	{
		BuildScene();
		manager.RemoveSaveObject(player);
		// With nothing registered, progress is 0; after Start and a save it is 1.
		Assert.Equal(0.0f, manager.GetProgress());
		manager.AddSaveObject(player);
		manager.SendMessage("Start");
		manager.Save("progress", 1);
		Assert.Equal(1.0f, manager.GetProgress());
	}

	[Fact]
	public void EditorMakesTheManagerAndReadsPrefabNames()
	{
		// In the editor and not playing, reading instance is expected to create a manager on a
		// GameObject named "Save Game Manager".
		Application.isEditor = true;
		Application.isPlaying = false;
		SaveGameManager made = SaveGameManager.instance;
		Assert.Equal("Save Game Manager", made.gameObject.name);

		GameObject enemy = new GameObject("Enemy");
		made.prefabs = new GameObject[] { enemy, null };
		made.getAssetPath = delegate(UnityEngine.Object o) { return "Assets/Prefabs/" + o.name + ".prefab"; };
		made.OnDrawGizmos();
		// Each prefab maps to a name through getAssetPath, and a null prefab keeps a null name.
		Assert.Equal(new string[] { "Enemy", null }, made.prefabNames);

		UnityEngine.Object.DestroyImmediate(made.gameObject);
		// With the manager destroyed, the helper's Start adds a new one to its own GameObject.
		GameObject helped = new GameObject();
		((SaveGameManagerHelper)helped.AddComponent(typeof(SaveGameManagerHelper))).SendMessage("Start");
		Assert.NotNull(helped.GetComponent(typeof(SaveGameManager)));
	}

	[Fact]
	public void MemberListsSortByName()
	{
		ArrayList lists = new ArrayList();
		foreach(string name in new string[] { "b", "c", "a" })
		{
			ComponentMemberList list = new ComponentMemberList();
			list.name = name;
			lists.Add(list);
		}
		// The comparer is expected to order lists by name, giving "abc".
		lists.Sort(new ComponentMemberListComparer());
		Assert.Equal("abc", ((ComponentMemberList)lists[0]).name + ((ComponentMemberList)lists[1]).name + ((ComponentMemberList)lists[2]).name);
	}

	[Fact]
	public void DomobCallsTheJavaPluginOnlyOnAndroid()
	{
		StringWriter output = new StringWriter();
		TextWriter console = Console.Out;
		Console.SetOut(output);
		Screen.dpi = 320;
		// Off Android, init and hideBanner are expected to print nothing, while getScreenDensity
		// still gives 2 at 320 dpi.
		DomobAndroid.init("other");
		DomobAndroid.hideBanner(true);
		Assert.Equal(2.0f, DomobAndroid.getScreenDensity());

		Application.platform = RuntimePlatform.Android;
		DomobAndroid.init("pub");
		// The floats 10.9 and 20.2 are expected to print as 10 and 20, and the size as 2.
		DomobAndroid.createBanner(DomobAndroid.BannerSize.INLINE_SIZE_600X94, 10.9f, 20.2f);
		DomobAndroid.hideBanner(true);
		DomobAndroid.destroyBanner();
		Console.SetOut(console);

		Assert.Equal("com.fenverix.Domob.Init(pub)\ncom.fenverix.Domob.CreateBanner(2, 10, 20)\n"
			+ "com.fenverix.Domob.HideBanner(True)\ncom.fenverix.Domob.DestroyBanner()\n", output.ToString());
	}
}
