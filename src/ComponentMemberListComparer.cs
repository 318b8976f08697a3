/*
 * Orders ComponentMemberList instances by their name using String.CompareTo, for sorts that take a
 * non-generic IComparer.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;


public class ComponentMemberListComparer : IComparer
{
	#region IComparer Members
	
	int IComparer.Compare (object a, object b)
	{
		return ((ComponentMemberList)a).name.CompareTo( ((ComponentMemberList)b).name );
		
	}
	
	#endregion
}
