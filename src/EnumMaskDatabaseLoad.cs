/*
 * Attribute that can only be applied to fields; it keeps the Type given to its constructor in the
 * public enumType field.
 */
using System;

[AttributeUsage(AttributeTargets.Field)]
public class EnumMaskDatabaseLoad : Attribute
{
	public Type enumType;

	public EnumMaskDatabaseLoad(Type enumType)
	{
		this.enumType = enumType;
	}
}
