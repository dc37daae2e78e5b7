/*
 * Field attribute carrying a float minimum and maximum for Unity inspector drawers.
 */
using System;
using UnityEngine;

[AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = false)]
public class TOD_RangeAttribute : PropertyAttribute
{
    public TOD_RangeAttribute(float min, float max)
    {
        this.min = min;
        this.max = max;
    }

    public float min;

    public float max;
}
