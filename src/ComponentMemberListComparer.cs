using UnityEngine;
using System.Collections;
using System.Collections.Generic;


/// <summary>
/// Orders ComponentMemberList entries by name, for use with non-generic sorts such as
/// ArrayList.Sort.
/// </summary>
public class ComponentMemberListComparer : IComparer
{
	#region IComparer Members
	
	private static ComponentMemberList l1;
	private static ComponentMemberList l2;
	
	int IComparer.Compare (object a, object b)
	{
		l1 = (ComponentMemberList)a;
		l2 = (ComponentMemberList)b;
		return l1.name.CompareTo( l2.name );
		
	}
	
	#endregion
}
