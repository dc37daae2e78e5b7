/*
 * Server-side projectile kept in a shared pool. NewForce takes an arrow from the pool, launches
 * its rigidbody and broadcasts a New message. Each physics step discards the arrow in solid or
 * unqueryable terrain and turns it along its velocity. A trigger hit on a valid zombie sends a Hit
 * message, ragdolls the zombie and plays a sound; any other hit discards it. Stick and discard
 * both drop the arrow from ArrowCollection and return it to the pool, and SendUpdates rebroadcasts
 * live arrows whenever its timer fires.
 */
using System;
using System.Collections.Generic;
using Welremex;
using Welremex.JSON;
using UnityEngine;

public class Arrow : MonoBehaviour
{
    /// <summary>
    /// Created lazily in NewForce as an empty GameObject; the pool factory parents new arrows under
    /// it, so it must exist before the first Get.
    /// </summary>
    private static Transform parentTransform;

    private Transform _transform;
    private Rigidbody _rigidBody;

    /// <summary>
    /// Last nonzero velocity, or the launch force, which update messages carry.
    /// </summary>
    private Vector3 direction; // For syncing with clients

    /// <summary>
    /// Identifies this flight in network messages; a pooled object gets a fresh ID on each launch.
    /// </summary>
    private int arrowID;
    /// <summary>
    /// Set by a pool hook and cleared on launch; it stops repeat trigger hits and makes SendUpdates
    /// drop the arrow.
    /// </summary>
    private bool isDestroyed;

    private const float ShotStrength = 40f;
    private const float OneOverShotStrength = 1f / 40f;

    /// <summary>
    /// Arrows in flight, walked by SendUpdates.
    /// </summary>
    private static List<Arrow> ArrowCollection = new List<Arrow>();
    private static ThreadedObjectPool<Arrow> ArrowPool = new ThreadedObjectPool<Arrow>(
    	() => {
            GameObject arrowInstance = Instantiate(UnityWrapper.Instance.ArrowPrototype, parentTransform);
    		Arrow arrow = arrowInstance.GetComponent<Arrow>();
            arrow._transform = arrow.transform;
            arrow._rigidBody = arrow.GetComponent<Rigidbody>();
            return arrow;
        }, 50, 
        arrow => {
            arrow.isDestroyed = true;
            arrow._rigidBody.velocity = Vector3.zero;
            arrow.gameObject.SetActive(false);
        },
        arrow => {
            UnityEngine.Object.Destroy(arrow.gameObject);
        });

    private static Welremex.Time.Timer UpdateTimer = new Welremex.Time.Timer(0.1);

    [SerializeField]
    private void FixedUpdate()
    {
        bool solid;
        // Discards when the block at the arrow's position can't be queried or is solid.
        if (!World.TryIsSolid(new Welremex.Vector3Int(_transform.localPosition), out solid) || solid)
        {
            Discard();
        }

        // LookRotation needs a nonzero vector, so a stopped arrow keeps its last heading.
        if (_rigidBody.velocity != Vector3.zero)
        {
            direction = _rigidBody.velocity;
            _transform.localRotation = Quaternion.LookRotation(direction, Vector3.up);
        }
    }

    [SerializeField]
    private void OnTriggerEnter(Collider otherCollider)
    {
        // A returned arrow can still get trigger callbacks, which must not count as hits.
        if (isDestroyed) { return; }

        var body = otherCollider.GetComponent<NPCBodyIdentifier>();

        if (body == null || body.type != NPCBodyIdentifier.BodyType.Zombie)
        {
            Discard();
            return;
        }

        var position = otherCollider.transform.position;

        NPC.Zombie zombie;
        // The zombie is looked up by the chunk of the collider's position plus the body ID; a
        // missing or invalid zombie ends the arrow without a hit.
        if (!NPC.ZombieTracker.TryGetID(new Welremex.Vector3Int(position).ToChunk(), body.ID, out zombie) || !zombie.IsValid)
        {
            Discard();
            return;
        }
        Vector3 hitPoint = otherCollider.ClosestPointOnBounds(_transform.localPosition);

        OnStick(body.ID, hitPoint - position); // Sync hitPoint minus position since it is local to the entity.

        zombie.Ragdoll();
        ServerManager.SendAudio(hitPoint, "fleshHit");
    }

    /// <summary>
    /// Hit layout: message type, NPCProjectile, Hit, arrow ID, target ID, offset from the target's
    /// position.
    /// </summary>
    private void OnStick(int targetID, Vector3 localPosition)
	{
		using (ByteBuilder builder = ByteBuilder.Get())
		{
			builder.Write(NetworkMessageTypes.AnimationMessage);
			builder.Write((byte)AnimationMessageType.NPCProjectile);
			builder.Write((byte)WeaponProjectileMessageType.Hit);
			builder.Write(arrowID);
			builder.Write(targetID);
			builder.Write(localPosition);
			NetworkWrapper.SendToAll(builder.ToArray());
		}
        ArrowCollection.Remove(this);
        ArrowPool.Return(this);
    }

    /// <summary>
    /// Discard layout carries only the arrow ID after the header bytes.
    /// </summary>
    private void Discard()
    {
        ArrowCollection.Remove(this);
		using (ByteBuilder builder = ByteBuilder.Get())
		{
			builder.Write(NetworkMessageTypes.AnimationMessage);
			builder.Write((byte)AnimationMessageType.NPCProjectile);
			builder.Write((byte)WeaponProjectileMessageType.Discard);
			builder.Write(arrowID);
			NetworkWrapper.SendToAll(builder.ToArray());
		}
        ArrowPool.Return(this);
    }

    /// <summary>
    /// Leads the target by targetDirection scaled with distance and adds lift of distance/40.
    /// Example: from origin to (20,0,0) with targetDirection (0,0,1): distance 20, direction
    /// (20,0,0.5), force (40,0,1) + (0,0.5,0) = (40,0.5,1). Target must differ from position, since
    /// the code divides by the distance.
    /// </summary>
    public static Arrow New(Vector3Double position, Vector3Double target, Vector3 targetDirection)
    {
        Vector3Double direction = target - position;
        float magnitude = (float)direction.magnitude;
        direction += targetDirection * (magnitude * OneOverShotStrength);
        Vector3 force = (direction * (1/magnitude) * ShotStrength + Vector3.up * (magnitude * OneOverShotStrength)).ToVector3;

        return NewForce(position, force);
    }

    /// <summary>
    /// A unit direction becomes a 40 units per second launch.
    /// </summary>
    public static Arrow New(Vector3 position, Vector3 direction)
    {
        return NewForce(new Vector3Double(position), direction * ShotStrength);
    }

    public static Arrow NewForce(Vector3Double position, Vector3 force)
    {
        if (parentTransform == null)
        {
            GameObject parent = new GameObject();
            parentTransform = parent.transform;
        }

        Arrow arrow = null;
        // Retries until the pool yields an arrow.
        while (arrow == null)
        {
            arrow = ArrowPool.Get();
        }

        arrow.gameObject.SetActive(true);
        ArrowCollection.Add(arrow);
        arrow.direction = force;
        arrow._transform.localPosition = position.ToVector3;
        // VelocityChange applies force as a velocity change regardless of mass.
        arrow._rigidBody.AddForce(force, ForceMode.VelocityChange);
        arrow.arrowID = WeaponID.GetID();
        arrow.isDestroyed = false;

		using (ByteBuilder builder = ByteBuilder.Get())
		{
			builder.Write(NetworkMessageTypes.AnimationMessage);
			builder.Write((byte)AnimationMessageType.NPCProjectile);
			builder.Write((byte)WeaponProjectileMessageType.New);
			builder.Write(arrow.arrowID);
			builder.Write(position.ToVector3);
			builder.Write(force);
			NetworkWrapper.SendToAll(builder.ToArray());
		}

        return arrow;
    }

    public static void SendUpdates()
    {
        // Returns unless the 0.1 s timer fired, arrows exist and a player is connected.
        if (!UpdateTimer.ToTrigger() || ArrowCollection.Count == 0 || Players.CountConnected == 0) { return; } // Send projectile updates at 10hz

        // Walking backward lets RemoveAt run without skipping unvisited entries.
        int index = ArrowCollection.Count - 1;

		using (ByteBuilder builder = ByteBuilder.Get())
		{
            for (; index >= 0; index--) {
                Arrow arrow = ArrowCollection[index];
                // The null test also catches destroyed Unity objects, since Unity overloads ==.
                if (arrow == null || arrow.isDestroyed)
                {
                    ArrowCollection.RemoveAt(index);
                    continue;
                }

                // Reuses the New subtype with current position and heading, one message per arrow;
                // Reset empties the builder for the next one.
                builder.Write(NetworkMessageTypes.AnimationMessage);
                builder.Write((byte)AnimationMessageType.NPCProjectile);
                builder.Write((byte)WeaponProjectileMessageType.New);
                builder.Write(arrow.arrowID);
                builder.Write(arrow._transform.localPosition);
                builder.Write(arrow.direction);
                NetworkWrapper.SendToAll(builder.ToArray());
                builder.Reset();
            }
		}
    }
}
