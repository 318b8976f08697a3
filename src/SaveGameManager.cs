/*
 * Keeps track of every savable GameDataSaver in the scene in three groups and writes them to or
 * reads them from PlayerPrefs under a "profile.saveNum." prefix. Indexed objects in saveObjs are
 * keyed by array position, instantiated clones by "dyn" plus a running count, and other savers
 * found at Start by their GameObject name. Save and Load both pause time, call PrepareList to drop
 * destroyed entries and assign GUIDs, then walk the groups in that order. Load also recreates
 * dynamic objects from prefabs by name and finally resolves queued cross-object references, which
 * are stored as a GUID plus a component index. Start scans the scene, loads if SaveGameMaster
 * flagged a pending load, then marks the manager initialized and runs queued callbacks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

/// <summary>
/// ExecuteInEditMode lets Awake and OnDrawGizmos run in the editor, where OnDrawGizmos keeps the
/// index compacted and prefabNames in step with prefabs.
/// </summary>
[RequireComponent(typeof(SaveGameManagerHelper))]
[ExecuteInEditMode]
public class SaveGameManager : MonoBehaviour
{
	/// <summary>
	/// Set by Load and not reset anywhere here.
	/// </summary>
	private bool restoredGame = false;
	static SaveGameManager s_Instance = null;
	private bool initialized = false;
	

	public static SaveGameManager instance
	{
		get {
			if(s_Instance == null)
			{
				// Lazy lookup. In the editor outside play mode a missing manager is created on a
				// new GameObject; in play mode a missing manager yields null.
				s_Instance = FindObjectOfType( typeof( SaveGameManager ) ) as SaveGameManager;

				
				if(s_Instance == null && Application.isEditor && !Application.isPlaying )
				{
					GameObject obj = new GameObject();
					obj.name = "Save Game Manager";
					s_Instance = obj.AddComponent( typeof( SaveGameManager ) ) as SaveGameManager;
				}
					
			}
						
			return s_Instance;
			
		}

	}

	public bool RestoredGame
	{
		get { return restoredGame; }
	}

	public bool Initialized
	{
		get { return initialized; }
	}

	//Function just to tell the game manager save helper if we've got
	//a helper object setup in the scene or not, so it can know whether
	//it should add one itself.

	public static bool Exists()
	{
		// Reads only the cached field without searching the scene, so this is false until Awake or
		// the instance getter has run.
		return (s_Instance != null);
	}

	void Awake()
	{
		// The first manager to wake becomes the shared instance; later ones keep running but are
		// not returned by instance.
		if(s_Instance != null)
		{
			return;
		}

		s_Instance = this;
	}

	void Start()
	{
		// The scan must come first so Load can see the persistent savers. initialized is set
		// before the queue runs, so a callback that registers another callback gets it run at once
		// instead of being queued.
		ScanSceneForPersistentSavables();
		if(SaveGameMaster.saveGameLoaded)
		{
			Load(SaveGameMaster.GetActiveProfile(), SaveGameMaster.saveGameNum);
		}
		
		initialized = true;
		CallLoadDelegateQueue();

	}

	public void Save( string profile, int saveNum )
	{
		oldTimeScale = Time.timeScale;
		Time.timeScale = 0;
		// Save-prep delegates run before PrepareList and before any object writes its state.
		CallSaveDelegateQueue();
		PrepareList();
		statIndex = 0;
		dynIndex = 0;
		persistIndex = 0;

		if(saveObjs != null)
		{
			// The key is the position in the compacted array, so Load restores an object only if
			// it sits at the same position then.
			for( statIndex = 0; statIndex < saveObjs.Length; statIndex++ )
			{
				saveObjs[statIndex].Save( profile, saveNum, statIndex.ToString() );
			}

		}
		
		// dynIndex advances only for non-null entries, so the keys run "dyn0", "dyn1"… without
		// gaps; Load stops at the first missing key.
		for(int i = 0; i < dynamicSaveObjs.Count; i++)
		{

			if((GameDataSaver)dynamicSaveObjs[i] != null )
			{
				( (GameDataSaver)dynamicSaveObjs[i] ).Save( profile, saveNum, "dyn"+dynIndex );
				dynIndex++;
			}
		}
		
		
		// For example, profile "p1" and saveNum 2 give the prefix "p1.2.".
		string prefix = profile + '.' + saveNum + '.';
		// This is the marker that SaveGameExists checks.
		PlayerPrefs.SetString(prefix + "keyExists", "true");
		for(persistIndex = 0; persistIndex < persistentSaveObjs.Count; persistIndex++)
		{
			// Persistent savers are keyed by GameObject name, so two of them with the same name
			// share keys.
			PlayerPrefs.SetString(prefix + "named"+persistIndex, prefix + ((GameDataSaver)persistentSaveObjs[persistIndex]).gameObject.name);
			( (GameDataSaver)persistentSaveObjs[persistIndex] ).Save( profile, saveNum, ((GameDataSaver)persistentSaveObjs[persistIndex]).gameObject.name );
			
		}
		Time.timeScale = oldTimeScale;
		
	}

	public void Load( string profile, int saveNum )
	{
		string prefix = profile + '.' + saveNum + '.';
		
		string name;
		statIndex = 0;
		dynIndex = 0;
		persistIndex = 0;
		
		GameObject go;
		GameDataSaver sObj;
		bool dynDone = false;
		// Clearing the flag means a later Start will not load this save again.
		SaveGameMaster.UnsetSaveGameLoadedFlag();
		restoredGame = true;
		
		oldTimeScale = Time.timeScale;
		Time.timeScale = 0;
		
		PrepareList();

		
		
		if( saveObjs != null )
		{
			for( statIndex = 0; statIndex < saveObjs.Length; statIndex++ )
			{
				saveObjs[statIndex].Load( profile, saveNum, statIndex.ToString() );
			}
		}
		
	
		dynIndex = 0;
		while(!dynDone)
		{
				
			string dynPrefix = prefix + "dyn"+ dynIndex +".";
			// Dynamic entries are read back while "dyn"+n+".name" exists, e.g. "p1.2.dyn0.name",
			// "p1.2.dyn1.name", …
			if(PlayerPrefs.HasKey(dynPrefix+"name") == true)
			{
				name = PlayerPrefs.GetString(dynPrefix+"name");
			
				// An unknown prefab name skips that entry, but dynIndex still advances so the
				// following entries are still read.
				go = GetPrefabByName(name); 
				if(go != null)
				{
					go = (GameObject)GameObject.Instantiate(go);
					sObj = (GameDataSaver)go.GetComponent(typeof(GameDataSaver));
					
					sObj.Load(profile, saveNum, "dyn" + dynIndex);
					sObj.Start();
				}
				dynIndex++;
				
				}
			else
			{
				dynDone = true;
			}
		
		}
		
		
		for( persistIndex = 0; persistIndex < persistentSaveObjs.Count; persistIndex++ )
		{
			// A null entry is removed and the index is stepped back so the element that moves into
			// its place is not skipped.
			if( persistentSaveObjs[persistIndex] != null )
			{
				( (GameDataSaver)persistentSaveObjs[persistIndex] ).Load( profile, saveNum, ((GameDataSaver)persistentSaveObjs[persistIndex]).gameObject.name );
			}
			else
			{
				persistentSaveObjs.RemoveAt(persistIndex);
				persistIndex--;
			}

		}
		
		// References are resolved only after every group is loaded, so the GUIDs of freshly
		// instantiated objects can be found.
		ResolveReferences();
		
		Time.timeScale = oldTimeScale;
	}

	/// <summary>
	/// Linear search over the parallel arrays prefabNames and prefabs; the first name that matches
	/// wins.
	/// </summary>
	protected GameObject GetPrefabByName( string name )
	{
		if(prefabNames == null)
		{
			return null;
		}
		
		for( int i=0;i<prefabNames.Length;i++ )
		{
			if(prefabNames[i] == name)
			{

				return prefabs[i];
			}
		}

		return null;
	}

	public static bool SaveGameExists( string profile, int saveNum )
	{
		return PlayerPrefs.HasKey( profile + '.' + saveNum + '.' + "keyExists" ); 
		
	}

	
	public void AddDynamicChildren(ArrayList children)
	{
		dynChildren.AddRange(children);
	}
	
	/// <summary>
	/// Returns a 1-based position, or 0 when o was destroyed as a duplicate. For example, if o is
	/// already at index 1 it returns 2; if it is appended to a 3-element array the array grows to 4
	/// and it returns 4.
	/// </summary>
	public int AddSaveObject( GameDataSaver o )
	{
		if( IsDynamic(o) )
		{
			return AddDynamicSaveObject(o);
		}
		
		for(int i=0;i<saveObjs.Length;i++)
		{
			if( saveObjs[i] == o )
				return i+1;
		}
		
		if(saveObjs.Length < 1)
		{
			saveObjs = new GameDataSaver[1];
			saveObjs[0] = o;
			return 1;
		}
		
		// A null last slot is reused instead of growing the array.
		if( saveObjs[saveObjs.Length-1] == null )
		{
			saveObjs[saveObjs.Length-1] = o;
			return saveObjs.Length;
		}
		
		//if the object we're trying to add already exists, then this component
		//is a duplicate and should be removed.
		for(int i=0;i<saveObjs.Length;i++)
		{
			if(saveObjs[i].gameObject == o.gameObject)
			{
				UnityEngine.Object.DestroyImmediate(o);
				return 0;
			}
		}

		// Grows the array by exactly one by copying it into a larger one.
		GameDataSaver[] oldSaveObjs = saveObjs;

		saveObjs = new GameDataSaver[ saveObjs.Length+1 ];

		oldSaveObjs.CopyTo( saveObjs, 0 );
		saveObjs[ saveObjs.Length-1 ] = o;
		return saveObjs.Length;

	}

	
	
	/// <summary>
	/// Returns o's 1-based position in dynamicSaveObjs, whether o was already there or has just
	/// been added.
	/// </summary>
	protected int AddDynamicSaveObject( GameDataSaver o )
	{
		//Since this object is dynamically created, index is unreliable,
		//and  therefore we should just keep a running list of them here.
		//We should never be getting duplicates here, since these are all
		//unique objects generated by a instantiating objects by code.
		//We should be doing a PrepareList call before this, though, which
		//should be removing any null entries that might be created by 
		//destroying these dynamic objects in the middle of a game session.
		
		for(int i = 0 ; i < dynamicSaveObjs.Count; i++)
		{
			if( dynamicSaveObjs[i].Equals( o ) )
				return i+1;
		}
		
		o.IsDynamic = true;
		dynamicSaveObjs.Add(o);

		return dynamicSaveObjs.Count;
	}
	
	/// <summary>
	/// Savers not already in saveObjs are sorted by name: clones go to the dynamic list and the
	/// rest to the persistent list.
	/// </summary>
	protected void ScanSceneForPersistentSavables()
	{
		Boolean found = false;

		UnityEngine.Object[] sObjs = UnityEngine.Object.FindObjectsOfType(typeof(GameDataSaver));
		for(int i=0;i<sObjs.Length;i++)
		{
			found=false;

			//Check to see if this object is saved in the index
			for(int j=0;j<saveObjs.Length;j++)
			{
				if( saveObjs[j] == sObjs[i] )
				{
					found=true;
					break;
				}
			}
			
			//If it's not saved elsewhere...check if it's an "instantiated" savable and treat it
			//like a dynamic object instead.
			if(!found)
			{
				if(IsDynamic((GameDataSaver)sObjs[i]))
				{
					AddDynamicSaveObject((GameDataSaver)sObjs[i]);
				}
				else
				{
					persistentSaveObjs.Add((GameDataSaver)sObjs[i]);
				}

			}

		}

	}

	protected bool IsDynamic( GameDataSaver o)
	{
		// A saver counts as dynamic when its CapturedName ends with "(Clone)", the suffix Unity
		// gives instantiated objects.
		return o.CapturedName.EndsWith("(Clone)");
	}

	/// <summary>
	/// An indexed saver is nulled and the array compacted at once; otherwise the saver is removed
	/// from the dynamic list. The persistent list is not touched.
	/// </summary>
	public void RemoveSaveObject( GameDataSaver o )
	{

		for(int i=0;i<saveObjs.Length;i++)
		{
			if( saveObjs[i] == o )
			{
				saveObjs[i] = null;
				PrepareList();
				return;
			}
		}
		
		dynamicSaveObjs.Remove(o);

	}
	
	/// <summary>
	/// Each group drops entries whose saver or GameObject is gone and gives every kept saver a
	/// GUID, so each one has an ID before it is saved or referenced. The array keeps its order; the
	/// lists are compacted in place, with i-- so no element is skipped.
	/// </summary>
	protected void PrepareList()
	{

		GameDataSaver sObj;
	
		//cleanup index, get rid of null entries
		if( saveObjs != null )
		{
			ArrayList temp = new ArrayList();
			for(int i=0;i<saveObjs.Length;i++)
			{
				sObj = saveObjs[i];
				if(sObj != null && sObj.gameObject != null)
				{
					//give the object a guid if it doesn't already have one.
					if(sObj.ObjGUID == Guid.Empty)
						sObj.ObjGUID = Guid.NewGuid();
					
					temp.Add(sObj);
				}
			}
			saveObjs = (GameDataSaver[])temp.ToArray(typeof(GameDataSaver));
		}

		for(int i=0;i<dynamicSaveObjs.Count;i++)
		{
			sObj = (GameDataSaver)dynamicSaveObjs[i];
			if(sObj == null)
			{
				dynamicSaveObjs.RemoveAt(i);
				i--;
			}
			else
			{
				if(sObj.gameObject == null)
				{
					dynamicSaveObjs.RemoveAt(i);
					i--;
				}
				else
				{
					if(sObj.ObjGUID == Guid.Empty)
						sObj.ObjGUID = Guid.NewGuid();
				}

			}


		}





		
		for(int i=0;i<persistentSaveObjs.Count;i++)
		{
			sObj = (GameDataSaver)persistentSaveObjs[i];
			if(sObj == null)
			{
				persistentSaveObjs.RemoveAt(i);
				i--;
			}
			else
			{
				if(sObj.gameObject == null)
				{
					persistentSaveObjs.RemoveAt(i);
					i--;
				}
				else
				{
					if(sObj.ObjGUID == Guid.Empty)
						sObj.ObjGUID = Guid.NewGuid();
				}

			}


		}	
		
		
	}
	

	/// <summary>
	/// For example, "Assets/Prefabs/Crate.prefab" starts after the last '/' and ends at ".prefab",
	/// giving "Crate". Without ".prefab" the length is negative and Substring throws.
	/// </summary>
	protected String ExtractPrefabNameFromPath( String path )
	{
		int nameStart, nameEnd;
		nameStart = path.LastIndexOf('/')+1;
		nameEnd = path.LastIndexOf(".prefab");
		
		return path.Substring(nameStart, nameEnd-nameStart);
	}

	/// <summary>
	/// Does nothing until getAssetPath is assigned. prefabNames is rebuilt to match prefabs index
	/// for index, and a null prefab leaves a null name.
	/// </summary>
	protected void ScanPrefabNames()
	{
		if(getAssetPath == null)
		{
			return;
		}
		

		if(prefabs == null)
		{
			prefabs = new GameObject[0];
		}
		prefabNames = new String[prefabs.Length];
		
		for(int i=0;i<prefabs.Length;i++)
		{
			if(prefabs[i] != null)
			{
				prefabNames[i] = ExtractPrefabNameFromPath( getAssetPath(prefabs[i]));
			}
		}
	}

	/// <summary>
	/// A missing object or saver gives a default ID; otherwise the saver's GUID with component
	/// index 0.
	/// </summary>
	public EZReferenceID GetGOEZRef(GameObject go)
	{
	
		if(go == null)
			return new EZReferenceID();
	
		GameDataSaver gds = (GameDataSaver)go.GetComponent(typeof(GameDataSaver));
		if(gds == null)
			return new EZReferenceID();

		return new EZReferenceID(gds.ObjGUID, 0);

	}

	/// <summary>
	/// The component index comes from the saver on the component's own GameObject.
	/// </summary>
	public EZReferenceID GetComponentEZRef(Component c)
	{
		
		if(c == null)
			return new EZReferenceID();
		
		GameDataSaver gds = (GameDataSaver)c.gameObject.GetComponent(typeof(GameDataSaver));
		if(gds == null)
			return new EZReferenceID();
		
		return new EZReferenceID(gds.ObjGUID, gds.GetComponentIndex(c));
		
	}


	
	/// <summary>
	/// Lists are searched in the order dynamic, dynamic children, indexed, persistent, and the
	/// first GUID match wins.
	/// </summary>
	protected GameDataSaver FindObjectByGUID(Guid guid)
	{

		for(int i=0; i < dynamicSaveObjs.Count; i++)
		{
			if( ((GameDataSaver)dynamicSaveObjs[i]).ObjGUID == guid )
			{
				return (GameDataSaver) dynamicSaveObjs[i];
			}
		}		
		
		//if the object being searched for is a child of a dynamic object, it wont be in the dynamicSaveObjs
		//index, so this is a backup here.
		for(int i=0; i < dynChildren.Count; i++)
		{
			if( ((GameDataSaver)dynChildren[i]).ObjGUID == guid )
			{
				return (GameDataSaver) dynChildren[i];
			}
		}
		
		
		for(int i=0; i < saveObjs.Length; i++)
		{
			if( saveObjs[i].ObjGUID == guid )
			{
				return saveObjs[i];
			}
		}
		
		for(int i=0; i < persistentSaveObjs.Count; i++)
		{
			if( ((GameDataSaver)persistentSaveObjs[i]).ObjGUID == guid )
			{
				return (GameDataSaver) persistentSaveObjs[i];
			}
		}

		return null;
	}

	/// <summary>
	/// For example, 4 indexed, 2 dynamic and 4 persistent savers make a total of 10; once the 4
	/// indexed ones are done this returns 0.4. The counters keep their values after Save or Load
	/// ends.
	/// </summary>
	public float GetProgress()
	{
		
		if(saveObjs == null || dynamicSaveObjs == null || persistentSaveObjs == null)
			return 0.0f;
		
		int total = saveObjs.Length + dynamicSaveObjs.Count + persistentSaveObjs.Count;
		if(total == 0)
			return 0.0f;
		
		return (float)(statIndex + dynIndex + persistIndex) / total;
	}
		
	
	
	public delegate string AssetPathHelperDelegate (UnityEngine.Object o);
	
	/// <summary>
	/// Must be assigned by outside code before ScanPrefabNames does anything.
	/// </summary>
	public AssetPathHelperDelegate getAssetPath;
	
	public GameDataSaver[] saveObjs = new GameDataSaver[0];
	public GameObject[] prefabs = new GameObject[0];
	[HideInInspector]
	public string[] prefabNames = new string[0];

	
	private int statIndex;

	private ArrayList dynamicSaveObjs = new ArrayList();
	/// <summary>
	/// Filled only through AddDynamicChildren and read as a fallback by FindObjectByGUID.
	/// </summary>
	private ArrayList dynChildren = new ArrayList();
	private int dynIndex;

	private ArrayList persistentSaveObjs = new ArrayList();
	private int persistIndex;

	/// <summary>
	/// Holds the time scale from before Save or Load paused it, so it can be put back at the end.
	/// </summary>
	private float oldTimeScale;

	public delegate void FinishedLoadingDelegate();
	private ArrayList loadDelegateQueue = new ArrayList();
	

	/// <summary>
	/// Runs in the editor because of ExecuteInEditMode, keeping the lists compacted and prefab
	/// names current.
	/// </summary>
	public void OnDrawGizmos()
	{
		PrepareList();
		ScanPrefabNames();
		
	}

	public delegate void SavePrepDelegate();

	private ArrayList saveDelegateQueue = new ArrayList();

	/// <summary>
	/// After Start has finished, the delegate runs immediately; before that it waits in the queue.
	/// </summary>
	public void CallWhenDoneLoading(FinishedLoadingDelegate del)
	{
		if(initialized)
		{
			del();
		}
		else
		{
			loadDelegateQueue.Add(del);
		}
	}

	protected void CallLoadDelegateQueue()
	{
		for(int i=0; i < loadDelegateQueue.Count; i++)
		{
			((FinishedLoadingDelegate)loadDelegateQueue[i])();
		}
		// Clearing the queue means each callback runs only once.
		loadDelegateQueue.Clear();
	}


	/// <summary>
	/// This queue is never cleared, so each delegate runs on every Save.
	/// </summary>
	public void CallBeforeSave(SavePrepDelegate del)
	{
			saveDelegateQueue.Add(del);
	}
	

	
	protected void CallSaveDelegateQueue()
	{
		for(int i=0; i < saveDelegateQueue.Count; i++)
		{
			((SavePrepDelegate)saveDelegateQueue[i])();
		}
	}
	
	
	
	/// <summary>
	/// member holds a FieldInfo or PropertyInfo, and component holds the instance whose member is
	/// set.
	/// </summary>
	protected struct REF_QUEUE_ITEM
	{
		public object member;
		public EZReferenceID[] IDs;
		public object component;
	}

	protected System.Collections.ArrayList refQueue = new System.Collections.ArrayList();

	public void AddEZRef(object member, EZReferenceID id, object comp)
	{
		REF_QUEUE_ITEM queueItem = new REF_QUEUE_ITEM();
		queueItem.member = member;
		queueItem.IDs = new EZReferenceID[1];
		queueItem.IDs[0] = id;
		queueItem.component = comp;
		refQueue.Add(queueItem);
	}
		
	public void AddEZRefArray(object member, string[] ids, object comp)
	{
		REF_QUEUE_ITEM queueItem;
		queueItem.member = member;
		queueItem.component = comp;

		// Each string is parsed by EZReferenceID's string constructor.
		queueItem.IDs = new EZReferenceID[ids.Length];
		for(int i=0; i < queueItem.IDs.Length; i++)
		{
			queueItem.IDs[i] = new EZReferenceID(ids[i]);
		}
		refQueue.Add(queueItem);
	}


	

	/// <summary>
	/// For each queued member, the object is looked up by GUID and the component by index; misses
	/// are dropped. An array member gets every match and a plain member gets the first, while a
	/// member with no match is left unchanged. The queue is cleared afterwards.
	/// </summary>
	protected void ResolveReferences()
	{
		REF_QUEUE_ITEM queueItem;
		ArrayList array = new ArrayList();
		
		GameDataSaver sObj;
		object o;
		bool isArray = false;
		for(int i=0;i<refQueue.Count;i++)
		{
			
			queueItem = (REF_QUEUE_ITEM)refQueue[i];
			
			
			isArray = false;
			
			array.Clear();
			
			if(queueItem.member is FieldInfo)
			{
				isArray = ((FieldInfo)queueItem.member).FieldType.IsArray;
			}
			else
			{
				// Any member that is not a FieldInfo is cast as a PropertyInfo.
				isArray = ((PropertyInfo)queueItem.member).PropertyType.IsArray;
			}
			
			
			for(int j=0;j<queueItem.IDs.Length;j++)
			{
				sObj = FindObjectByGUID(queueItem.IDs[j].objGUID);
				if(sObj == null)
				{
					continue;
				}
				
				o = sObj.GetComponentAt(queueItem.IDs[j].componentIndex);
				if(o == null)
				{

					continue;
				}
				
				array.Add(o);
				
			}
			
			if(array.Count < 1)
				continue;
			
			System.Type compType;
			
			// A first match that is a GameObject gives a GameObject array, so a member must not mix
			// GameObjects and components; components take the member's own element type.
			if(array[0] is GameObject)
			{
				compType = typeof(GameObject);
			}
			else
			{
				compType = (queueItem.member is FieldInfo ? ((FieldInfo)queueItem.member).FieldType : ((PropertyInfo)queueItem.member).PropertyType).GetElementType();
			}


			if(queueItem.member is FieldInfo)
			{
				if(isArray)
				{
					
					((FieldInfo)queueItem.member).SetValue( queueItem.component, array.ToArray(compType) );
				}
				else
				{
					((FieldInfo)queueItem.member).SetValue( queueItem.component, array[0]);
					
				}
			}
			else
			{
				if(isArray)
				{
					
					((PropertyInfo)queueItem.member).SetValue( queueItem.component, array.ToArray(compType), null );
				}
				else
				{
					((PropertyInfo)queueItem.member).SetValue( queueItem.component, array[0], null);
					
				}
			}
			
			
			
		}
		refQueue.Clear();
		
	}
	
	

}
