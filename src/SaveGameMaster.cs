/*
 * Static state shared between scenes says whether a save is pending, for which slot and profile;
 * SaveGameManager.Start reads it and Load clears it. Also holds a save-slot description and
 * EZReferenceID, written as the GUID in "N" format, a tab, then the component index.
 */
using System;
using UnityEngine;

public class SaveGameMaster
{
	public static bool saveGameLoaded = false;
	public static int saveGameNum;
	private static string activeProfile;

	public static string GetActiveProfile()
	{
		return activeProfile;
	}

	public static void SetActiveProfile(string profile)
	{
		activeProfile = profile;
	}

	public static void UnsetSaveGameLoadedFlag()
	{
		saveGameLoaded = false;
	}
}

public class SaveGameInfo
{
	public string name;
	public string timeStamp;
	public int saveNum;
	public string sceneName;
	public int sceneNum;
}

public class EZReferenceID
{
	public Guid objGUID = Guid.Empty;
	public int componentIndex;
	
	public EZReferenceID()
	{
		
	}
	public EZReferenceID(string s)
	{
		Parse(s);
	}
	public EZReferenceID(Guid guid, int compIdx)
	{
		objGUID = guid;
		componentIndex = compIdx;
	}

	public override string ToString()
	{
		return objGUID.ToString("N") + "\t" + componentIndex;
	}
	
	/// <summary>
	/// Fewer than two tab-separated parts leave the fields unchanged; otherwise a bad GUID or index
	/// throws FormatException.
	/// </summary>
	public void Parse(string s)
	{
			string[] stringParts = s.Split('\t');
			
			if(stringParts.Length < 2)
			{
				//must be an empty id.
				return;
			}
			objGUID = new Guid(stringParts[0]);
			componentIndex = Int32.Parse(stringParts[1]);
	}
}
