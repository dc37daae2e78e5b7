/// <summary>
/// What happened to a projectile, one byte after AnimationMessageType.NPCProjectile.
/// </summary>
public enum WeaponProjectileMessageType : byte
{
	New,
	Hit,
	Discard,
}
