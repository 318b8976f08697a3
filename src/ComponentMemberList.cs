using System;

/// <summary>
/// Names a component on the saver's GameObject by its type name, and the public fields or
/// properties of it to save.
/// </summary>
[Serializable]
public class ComponentMemberList
{
	public string name;
	public string[] members;
}
