/*
 * Writes the listed members of components on one GameObject into PlayerPrefs strings and reads
 * them back, after registering with SaveGameManager.instance in Start. Every key is a prefix of
 * profile, slot number and id, then the component type name and member name, so profile "save",
 * slot 1 and id "0" give "save.1.0.Stats.health". Plain values travel as invariant text. Unity
 * object references, and arrays of them, become reference text on save and are handed to the
 * manager on load rather than set here.
 */
using System;
using System.Globalization;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Marks a GameObject as saved: writes and reads back its name, its GUID and the members that
/// componentsToSave lists. GameObject and Component members are saved as EZReferenceID text.
/// </summary>
public class GameDataSaver : MonoBehaviour
{
	public ComponentMemberList[] componentsToSave = new ComponentMemberList[0];

	private Guid objGUID = Guid.Empty;
	private bool isDynamic = false;
	private string capturedName;

	public Guid ObjGUID
	{
		get { return objGUID; }
		set { objGUID = value; }
	}

	public bool IsDynamic
	{
		get { return isDynamic; }
		set { isDynamic = value; }
	}

	public string CapturedName
	{
		get { return capturedName; }
	}

	void Awake()
	{
		// The name is taken at Awake, so a clone of Enemy keeps "Enemy(Clone)" here even if
		// renamed later; Save strips every "(Clone)" and writes "Enemy".
		capturedName = gameObject.name;
	}

	public void Start()
	{
		SaveGameManager.instance.AddSaveObject(this);
	}

	public int GetComponentIndex(Component c)
	{
		// Position 0 stands for the GameObject, so components count from 1: with Stats added
		// before GameDataSaver, Stats is 1. IndexOf gives -1 for a component not on this object,
		// so that case returns 0.
		return Array.IndexOf(gameObject.GetComponents(typeof(Component)), c) + 1;
	}

	public UnityEngine.Object GetComponentAt(int i)
	{
		if(i == 0)
			return gameObject;

		Component[] comps = gameObject.GetComponents(typeof(Component));
		if(i > comps.Length)
			return null;

		return comps[i-1];
	}

	public void Save(string profile, int saveNum, string id)
	{
		string prefix = profile + "." + saveNum + "." + id + ".";
		PlayerPrefs.SetString(prefix + "name", CapturedName.Replace("(Clone)", ""));
		PlayerPrefs.SetString(prefix + "guid", objGUID.ToString());

		Type type;
		object value;
		foreach(ComponentMemberList list in componentsToSave)
		{
			Component comp = FindComponent(list.name);
			foreach(string memberName in list.members)
			{
				MemberInfo member = GetMember(comp, memberName, out type);
				if(member is FieldInfo)
					value = ((FieldInfo)member).GetValue(comp);
				else
					value = ((PropertyInfo)member).GetValue(comp, null);

				string text;
				if(type.IsArray && IsReference(type.GetElementType()))
				{
					Array refs = (Array)value;
					// A null array writes no ids, giving an empty string.
					string[] ids = new string[refs == null ? 0 : refs.Length];
					for(int i=0;i<ids.Length;i++)
						ids[i] = ReferenceText(refs.GetValue(i));
					text = String.Join("\n", ids);
				}
				else if(IsReference(type))
				{
					text = ReferenceText(value);
				}
				else
				{
					// A null value converts to an empty string, so a null string member reloads as
					// empty text rather than null.
					text = Convert.ToString(value, CultureInfo.InvariantCulture);
				}
				PlayerPrefs.SetString(prefix + list.name + "." + memberName, text);
			}
		}
	}

	public void Load(string profile, int saveNum, string id)
	{
		string prefix = profile + "." + saveNum + "." + id + ".";
		// With no saved GUID, the object keeps its current GUID and values.
		if(!PlayerPrefs.HasKey(prefix + "guid"))
			return;

		objGUID = new Guid(PlayerPrefs.GetString(prefix + "guid"));

		Type type;
		foreach(ComponentMemberList list in componentsToSave)
		{
			Component comp = FindComponent(list.name);
			foreach(string memberName in list.members)
			{
				string key = prefix + list.name + "." + memberName;
				if(!PlayerPrefs.HasKey(key))
					continue;

				string text = PlayerPrefs.GetString(key);
				MemberInfo member = GetMember(comp, memberName, out type);
				if(type.IsArray && IsReference(type.GetElementType()))
				{
					// An empty saved array splits into one empty entry.
					SaveGameManager.instance.AddEZRefArray(member, text.Split('\n'), comp);
				}
				else if(IsReference(type))
				{
					SaveGameManager.instance.AddEZRef(member, new EZReferenceID(text), comp);
				}
				else
				{
					// The text is parsed into the member's type with invariant culture, so "5"
					// becomes int 5.
					object value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
					if(member is FieldInfo)
						((FieldInfo)member).SetValue(comp, value);
					else
						((PropertyInfo)member).SetValue(comp, value, null);
				}
			}
		}
	}

	protected Component FindComponent(string typeName)
	{
		// Matches the short type name and takes the first match; with none, null reaches
		// GetMember, which throws on it.
		foreach(Component c in gameObject.GetComponents(typeof(Component)))
		{
			if(c.GetType().Name == typeName)
				return c;
		}
		return null;
	}

	protected MemberInfo GetMember(Component comp, string memberName, out Type type)
	{
		// A public field wins over a property of the same name.
		FieldInfo field = comp.GetType().GetField(memberName);
		if(field != null)
		{
			type = field.FieldType;
			return field;
		}
		PropertyInfo prop = comp.GetType().GetProperty(memberName);
		type = prop.PropertyType;
		return prop;
	}

	protected bool IsReference(Type type)
	{
		return typeof(UnityEngine.Object).IsAssignableFrom(type);
	}

	protected string ReferenceText(object o)
	{
		if(o is GameObject)
			return SaveGameManager.instance.GetGOEZRef((GameObject)o).ToString();

		return SaveGameManager.instance.GetComponentEZRef((Component)o).ToString();
	}
}
