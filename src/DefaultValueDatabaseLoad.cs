/*
 * Marker attribute that can only be applied to fields; it carries no data and has no behaviour of
 * its own.
 */
using UnityEngine;
using System;

[AttributeUsage(AttributeTargets.Field)]
public class DefaultValueDatabaseLoad : Attribute
{
    public  DefaultValueDatabaseLoad()    
    {
        
    }
}
