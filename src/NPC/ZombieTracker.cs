namespace NPC
{
    using General.Networking;
    using Welremex;
    using System.Collections.Generic;
    using General.Physics;

    ///<summary> Keeps track of all zombies </summary>
    public static class ZombieTracker
    {
        /// <summary>
        /// The first client update is scheduled one sendUpdateInterval after startup.
        /// </summary>
        static ZombieTracker()
        {
            lastUpdate = Time.SecondsSinceStartDouble;
            nextSendUpdate = lastUpdate + sendUpdateInterval;
        }

        #region data

        ///<summary> All zombies by chunk they are in </summary>
        private static Dictionary<Vector3Int, List<Zombie>> zombiesByChunk = new Dictionary<Vector3Int, List<Zombie>>();
        ///<summary> All zombies, used for looking up IDs when the position is over there </summary>
        private static HashSet<Zombie> zombiesAll = new HashSet<Zombie>(new Zombie());
        ///<summary> Zombies per player, for enforcing caps per player </summary>
        private static Dictionary<NetworkID, int> zombiesPerPlayer = new Dictionary<NetworkID, int>();

        private static double lastUpdate;
        private static double nextSendUpdate;
        /// <summary>
        /// Seconds between the last two Update calls, kept as a float.
        /// </summary>
        public static float deltaUpdate;
        private const double sendUpdateInterval = .1;

        #endregion

        #region public

        /// <summary> Retrieves the number of zombies targeting this player. </summary>
        /// <param name="id">playerID</param>
        /// <returns>Number of zommies</returns>
        public static int ZombiesPerPlayer(NetworkID id)
        {
            int count;
            if (zombiesPerPlayer.TryGetValue(id, out count))
            {
                return count;
            }
            return 0;
        }

        /// <summary> Kills off the zombies attempting to reach a specified player </summary>
        /// <param name="goal">The player</param>
        public static void KillAllZombies(NetworkID goal)
        {
            // zombiesRemovable is shared with Update, and this Clear would drop its pending
            // removals if called from inside Update's loop.
            zombiesRemovable.Clear();
            foreach (Zombie zombie in zombiesAll)
            {
                if (zombie.OriginalGoal == goal)
                { zombiesRemovable.Add(zombie); }
            }

            // Zombies are collected first and ragdolled after the loop, so nothing done here
            // changes zombiesAll while it is enumerated.
            for (int i = 0; i < zombiesRemovable.Count; i++) { zombiesRemovable[i].Ragdoll(); }
            zombiesRemovable.Clear();
        }

        /// <summary> Checks for zombies within a range and with line of sight according to General </summary>
        /// <param name="posStart"> Start position</param>
        /// <param name="range">Range</param>
        /// <returns></returns>
        public static Zombie Find(Vector3Int posStart, int range)
        {
            // The corner positions are turned into chunk keys; the loops step 16 to visit every
            // chunk key between them.
            Vector3Int from = (posStart - Vector3Int.one * range).ToChunk();
            Vector3Int to = (posStart + Vector3Int.one * range).ToChunk();

            // The limit shrinks with each hit, so the nearest visible zombie wins. A zombie at
            // exactly range is excluded, and on equal distance the first one found is kept.
            double distSquared = range * range;
            Zombie result = null;

            Vector3Double posStartD = posStart.VectorD;
            for (int i = from.x; i <= to.x; i += 16)
            {
                for (int j = from.y; j <= to.y; j += 16)
                {
                    for (int k = from.z; k <= to.z; k += 16)
                    {
                        List<Zombie> zombies;
                        if (zombiesByChunk.TryGetValue(new Vector3Int(i, j, k), out zombies))
                        {
                            if(zombies == null)
                            {
                                // A null list found under a key is dropped so later lookups skip
                                // it.
                                zombiesByChunk.Remove(new Vector3Int(i, j, k));//fix overkill error
                                continue;
                            }
                            for (int index = 0; index < zombies.Count; index++)
                            {
                                Zombie zombie = zombies[index];
                                // Sight is tested to a point one unit above the zombie's position.
                                Vector3Double testPos = zombie.Position + new UnityEngine.Vector3(0, 1, 0);
                                double testDist = (posStartD - testPos).sqrMagnitude;
                                if (testDist < distSquared && Physics.CanSee(posStartD, testPos))
                                {
                                    result = zombie;
                                    distSquared = testDist;
                                }
                            }//zombies check
                        }
                    }
                }
            }//zombie chunks check

            return result;
        }//Find

        /// <summary> Number of zombies in the world </summary>
        public static int Count { get { return zombiesAll.Count; } }

        /// <summary> Called when a zombie moves to a new chunk, to keep track of a zombie by chunk for proxmiity checks </summary>
        /// <param name="oldChunk">Previous chunk</param>
        /// <param name="newChunk">New chunk</param>
        /// <param name="ID">Zombie ID</param>
        public static void UpdateZombieChunk(Vector3Int oldChunk, Vector3Int newChunk, int ID)
        {
            List<Zombie> zombies;
            // oldChunk must already hold a list for this zombie; otherwise zombies is null here.
            zombiesByChunk.TryGetValue(oldChunk, out zombies);

            Zombie zombie = null;
            for (int index = 0; index < zombies.Count; index++)
            {
                if (zombies[index].ID == ID)
                {
                    zombie = zombies[index];
                    zombies.RemoveAt(index);
                    break;
                }
            }

            // A key may map to null, so a fresh list replaces it.
            if (zombiesByChunk.TryGetValue(newChunk, out zombies) && zombies != null)
            {
                zombies.Add(zombie);
            }
            else
            {
                zombiesByChunk[newChunk] = new List<Zombie>(2) { zombie };
            }
        }

        /// <summary> Adds a new zombie into the tracker </summary>
        /// <param name="zombie">Zombie to add</param>
        public static void Add(Zombie zombie)
        {
            int previous;
            // The per-player count feeds ZombieSpawner's budget check and must match the zombies
            // added for that goal.
            if (zombiesPerPlayer.TryGetValue(zombie.OriginalGoal, out previous))
            { zombiesPerPlayer[zombie.OriginalGoal] = ++previous; }
            else
            {
                zombiesPerPlayer[zombie.OriginalGoal] = 1;
            }

            // The chunk is taken from the position at the time of adding; Remove later finds the
            // zombie under the chunk of its position then, so UpdateZombieChunk has to track every
            // move.
            Vector3Int zombiePosition = new Vector3Int(zombie.Position).ToChunk();
            zombiesAll.Add(zombie);

            List<Zombie> zombies;
            if (zombiesByChunk.TryGetValue(zombiePosition, out zombies) && zombies != null)
            {
                zombies.Add(zombie);
            }
            else
            {
                zombiesByChunk[zombiePosition] = new List<Zombie>(2) { zombie };
            }
        }

        /// <summary> Removes a zombie from the tracker </summary>
        /// <param name="zombie">Zombie to remove</param>
        public static void Remove(Zombie zombie)
        {
            int previous;
            // The count is decremented only when an entry exists, and it stays in the map at zero.
            if (zombiesPerPlayer.TryGetValue(zombie.OriginalGoal, out previous))
            { zombiesPerPlayer[zombie.OriginalGoal] = --previous; }

            zombiesAll.Remove(zombie);
            Vector3Int zombiePosition = new Vector3Int(zombie.Position).ToChunk();

            List<Zombie> zombies;
            if (zombiesByChunk.TryGetValue(zombiePosition, out zombies) && zombies != null)
            {
                zombies.Remove(zombie);
            }
        }

        /// <summary> Attempts to find a zombie with the given ID, matching chunk location </summary>
        /// <param name="chunkHint">The chunk the zombie is expected to be in</param>
        /// <param name="ID">The zombie ID to check for</param>
        /// <param name="zombie">Output result, null if the zombie couldn't be found</param>
        /// <returns></returns>
        public static bool TryGetID(Vector3Int chunkHint, int ID, out Zombie zombie)
        {
            List<Zombie> zombies;
            // Only the hinted chunk is searched; a zombie filed elsewhere is not found.
            if (zombiesByChunk.TryGetValue(chunkHint, out zombies) && zombies != null)
            {
                for (int i = 0; i < zombies.Count; i++)
                {
                    if (zombies[i].ID == ID)
                    {
                        zombie = zombies[i];
                        return true;
                    }
                }
            }
            zombie = null;
            return false;
        }

        public static bool Contains(int ID)
        {
            // One shared probe instance is reused, and each call overwrites its ID.
            fakeZombie.InternalSetID(ID);
            return zombiesAll.Contains(fakeZombie);
        }

        public static void Update()
        {
            double curTime = Time.SecondsSinceStartDouble;
            deltaUpdate = (float)(curTime - lastUpdate); // delta 
            lastUpdate = curTime;

            // The next send is timed from now rather than from the last schedule, so sends are at
            // least sendUpdateInterval apart, e.g. a tick at 0.15 s sends and the next send needs
            // a tick after 0.25 s.
            bool sendUpdate = curTime > nextSendUpdate; // time for update of clients

            if (sendUpdate) { nextSendUpdate = lastUpdate + sendUpdateInterval; }

            // Removal waits until after the loop because changing a HashSet while enumerating it
            // throws.
            foreach (Zombie zombie in zombiesAll) //go through remaining
            {
                //zombies that are discarded or broken are removed in update. I feel that it would make very little sense to prepare or send an update over!
                if (!zombie.Update())
                {
                    // Discarded zombies get OnDiscard and no SendUpdate in the same tick.
                    zombie.OnDiscard();
                    zombiesRemovable.Add(zombie);
                    continue;
                }

                if (sendUpdate) { zombie.SendUpdate(); }
            }

            if (zombiesRemovable.Count > 0)
            {
                for (int i = 0; i < zombiesRemovable.Count; i++)
                {
                    Remove(zombiesRemovable[i]);
                }
                zombiesRemovable.Clear();
            }
        }

        #endregion

        #region private

        private static List<Zombie> zombiesRemovable = new List<Zombie>();
        private static Zombie fakeZombie = new Zombie();

        #endregion
    }//ZombieTracker
}//namespace
