// A plain stand-in for the Unity engine, which is not rebuilt here: only the members that src/, the
// example and the tests call, over one in-memory scene. Its AndroidJavaClass stands in for the Java
// side of the Domob ad plugin, an ad service, and prints each call it gets.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	public class RequireComponent : Attribute
	{
		public RequireComponent(Type type)
		{
		}
	}

	public class ExecuteInEditMode : Attribute
	{
	}

	public class HideInInspector : Attribute
	{
	}

	public class Object
	{
		public string name;
		internal bool destroyed;

		// As in Unity, a destroyed Object compares equal to null.
		public static bool operator ==(Object a, Object b)
		{
			bool aNull = (object)a == null || a.destroyed;
			bool bNull = (object)b == null || b.destroyed;
			if(aNull || bNull)
				return aNull && bNull;
			return (object)a == (object)b;
		}

		public static bool operator !=(Object a, Object b)
		{
			return !(a == b);
		}

		public static Object FindObjectOfType(Type type)
		{
			Object[] found = FindObjectsOfType(type);
			return found.Length > 0 ? found[0] : null;
		}

		public static Object[] FindObjectsOfType(Type type)
		{
			List<Object> found = new List<Object>();
			foreach(GameObject go in GameObject.scene)
			{
				if(!go.active)
					continue;
				if(type.IsInstanceOfType(go))
					found.Add(go);
				found.AddRange(go.GetComponents(type));
			}
			return found.ToArray();
		}

		public static void DestroyImmediate(Object obj)
		{
			obj.destroyed = true;
			if(obj is Component)
			{
				((Component)obj).gameObject.components.Remove((Component)obj);
				return;
			}
			GameObject.scene.Remove((GameObject)obj);
			foreach(Component c in ((GameObject)obj).components)
				c.destroyed = true;
		}

		public static Object Instantiate(Object original)
		{
			// The clone is always active, even from an inactive original, unlike Unity, where it
			// keeps the original's state.
			GameObject copy = new GameObject(original.name + "(Clone)");
			foreach(Component c in ((GameObject)original).components)
			{
				Component cc = (Component)c.MemberwiseClone();
				cc.gameObject = copy;
				copy.components.Add(cc);
			}
			foreach(Component cc in copy.components)
				cc.SendMessage("Awake");
			return copy;
		}
	}

	public class Component : Object
	{
		public GameObject gameObject;

		/// <summary>
		/// Calls the method on this component only, unlike Unity, which calls it on every script of
		/// the GameObject.
		/// </summary>
		public void SendMessage(string methodName)
		{
			MethodInfo m = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			if(m != null)
				m.Invoke(this, null);
		}
	}

	public class MonoBehaviour : Component
	{
	}

	public class GameObject : Object
	{
		internal static List<GameObject> scene = new List<GameObject>();
		internal List<Component> components = new List<Component>();
		internal bool active = true;

		public GameObject() : this("New Game Object")
		{
		}

		public GameObject(string name)
		{
			this.name = name;
			scene.Add(this);
		}

		public Component AddComponent(Type type)
		{
			Component c = (Component)Activator.CreateInstance(type);
			c.gameObject = this;
			components.Add(c);
			// Awake is sent even on an inactive GameObject, unlike Unity, which waits for
			// activation.
			c.SendMessage("Awake");
			return c;
		}

		public Component GetComponent(Type type)
		{
			Component[] found = GetComponents(type);
			return found.Length > 0 ? found[0] : null;
		}

		public Component[] GetComponents(Type type)
		{
			return components.FindAll(type.IsInstanceOfType).ToArray();
		}

		public void SetActive(bool value)
		{
			active = value;
		}
	}

	public enum RuntimePlatform
	{
		LinuxPlayer,
		Android
	}

	public static class Application
	{
		public static bool isEditor = false;
		public static bool isPlaying = true;
		public static RuntimePlatform platform = RuntimePlatform.LinuxPlayer;
	}

	public static class Time
	{
		public static float timeScale = 1.0f;
	}

	public static class Screen
	{
		public static float dpi;
	}

	public static class PlayerPrefs
	{
		/// <summary>
		/// Kept in memory for this process only, unlike Unity, which stores PlayerPrefs
		/// persistently.
		/// </summary>
		private static Dictionary<string, string> prefs = new Dictionary<string, string>();

		public static void SetString(string key, string value)
		{
			prefs[key] = value;
		}

		public static string GetString(string key)
		{
			string value;
			return prefs.TryGetValue(key, out value) ? value : "";
		}

		public static bool HasKey(string key)
		{
			return prefs.ContainsKey(key);
		}
	}

	public class AndroidJavaClass
	{
		private string className;

		public AndroidJavaClass(string className)
		{
			this.className = className;
		}

		public void CallStatic(string methodName, params object[] args)
		{
			Console.WriteLine(className + "." + methodName + "(" + string.Join(", ", args) + ")");
		}
	}
}
