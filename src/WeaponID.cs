/*
 * Hands out IDs counting up from 1; after 1000000000 is returned, the next call wraps back to 1.
 */
using Welremex;
using Welremex.JSON;
using UnityEngine;

public static class WeaponID
{
	private const int IDMax = 1000000000;
    private const int IDMin = 1;

    private static int IDNext = 1;

	public static int GetID()
	{
		if (IDNext > IDMax)
		{
			IDNext = IDMin;
		}
		return IDNext++;
	}
}
