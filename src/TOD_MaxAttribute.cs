/*
 * Field attribute carrying a float maximum for Unity inspector drawers.
 */
using System;
using UnityEngine;

[AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = false)]
public class TOD_MaxAttribute : PropertyAttribute
{
    public TOD_MaxAttribute(float max)
    {
        this.max = max;
    }

    public float max;
}
