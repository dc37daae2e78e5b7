/*
 * Holds altitude, azimuth, distance and size values, and can search this object and then each
 * ancestor in turn for a component, returning null if none is found.
 */
using UnityEngine;

public class TOD_Billboard : MonoBehaviour
{
    public float Altitude;

    public float Azimuth;

    public float Distance = 1f;

    public float Size = 1f;

    private T GetComponentInParents<T>() where T : Component
    {
        Transform transform = base.transform;
        T t = transform.GetComponent<T>();
        while (t == null && transform.parent != null)
        {
            transform = transform.parent;
            t = transform.GetComponent<T>();
        }
        return t;
    }
}
