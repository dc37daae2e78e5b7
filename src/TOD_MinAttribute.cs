/*
 * Field attribute carrying a float minimum for Unity inspector drawers.
 */
using System;
using UnityEngine;

[AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = false)]
public class TOD_MinAttribute : PropertyAttribute
{
    public TOD_MinAttribute(float min)
    {
        this.min = min;
    }

    public float min;
}
