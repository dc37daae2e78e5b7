/*
 * Each Update call walks every banner and tries at most one zombie spawn per banner, when the
 * owning colony has fewer zombies than its budget. The budget is a base amount plus a per-follower
 * amount, doubled by a world setting, and spawning is switched off by the zombies-enabled setting
 * or, by day, by the daytime-monsters setting. A spawn needs a random standable ground spot near
 * the banner, clear of banners with followers, and a full path from it to the banner. The colony
 * is told the outcome through OnZombieSpawn, except when it is already at its budget, where
 * nothing is reported.
 */
namespace NPC
{
	using AI;
	using General.Settings;
	using Welremex;
	using System.Collections.Generic;

    ///<summary>
    /// Spawns zombies into the world
    ///</summary>
	public static class ZombieSpawner
    {
        #region variables

        private const long spawnDelay = 5000000L;

        /// <summary>
        /// OffsetMin1 and OffsetMax2 bound the random x and z offsets from the banner; OffsetMin2
        /// is the per-axis distance a candidate must reach from any banner whose colony has
        /// followers.
        /// </summary>
        private const int OffsetMin1 = -200;
        private const int OffsetMax1 = -75;

        private const int OffsetMin2 = 75;
        private const int OffsetMax2 = 200;

        /// <summary>
        /// Vertical probes around terrain height, tried nearest first, so the lowest-offset
        /// standable height is chosen.
        /// </summary>
        private static readonly sbyte[] offsets = new sbyte[] { 0, 1, -1, 2, -2 };

        #endregion

		/// <summary>
		/// Budget inputs, loaded through VariablesHelper from the server settings path under the
		/// "Zombies" key.
		/// </summary>
		[AutoVariable]
        public class Variables : VariablesHelper
        {
            public int ZombiesPerNPC;
            public int ZombiesBase;

            public Variables() : base("gamedata/settings/server.json", "Zombies")
            {
            }
        }

        private static Variables variables = new Variables();


		#region Public methods

		/// <summary> Selects an npc and tries to spawn zombies next to it </summary>
		public static void Update()
		{
            if (!World.Initialized) { return; }

            if (AI.IsBusy()) { return; }

			// At night only ZombiesEnabled matters; by day MonstersDayTime must also be true.
			bool spawningAllowed = ServerManager.WorldSettings.ZombiesEnabled;
            if (spawningAllowed && TimeCycle.IsDay)
            {
                spawningAllowed &= ServerManager.WorldSettings.MonstersDayTime;
            }
            int multiplier = 1;
            if (ServerManager.WorldSettings.MonstersDoubled) { multiplier *= 2; }

            IList<Banner> banners = BannerTracker.GetBanners();
            for (int i = 0; i < banners.Count; i++)
            {
                Banner banner = banners[i];
                if(banner == null || !banner.KeyLocation.IsValid) { continue; }

                Colony colony = Colony.Get(banner.Owner);

                if (spawningAllowed)
                {
                    // Example: ZombiesBase 2, ZombiesPerNPC 1 and 10 followers give 12, or 24 with
                    // MonstersDoubled.
                    int zombieBudget = variables.ZombiesBase + variables.ZombiesPerNPC * colony.FollowerCount;
                    zombieBudget *= multiplier;
                    if (zombieBudget > 0)
                    {
                        if (ZombieTracker.ZombiesPerPlayer(banner.Owner) < zombieBudget)
                        {
                            ZombieSpawner.SpawnZombie(banner);
                        }
                    }
                    else
                    {
                        // A budget of zero or less is reported like disabled spawning, as true.
                        colony.OnZombieSpawn(true);
                    }
                }
                else
                {
                    colony.OnZombieSpawn(true);
                }
            }//for banners
		}

        #endregion

		#region Private methods

		private static void SpawnZombie(Banner bannerGoal)
		{
            Vector3Int zombieSpawnLocation;
			if (GetSpawnLocation(bannerGoal, out zombieSpawnLocation))
			{
                PathFinder finder = new PathFinder();
                // Only a full path counts; a partial path or no spawn spot reports false below.
                if (finder.TryFindPath(zombieSpawnLocation, bannerGoal.KeyLocation, false).IsFullSuccess)
				{
                    Zombie.New(finder, bannerGoal.Owner);
                    Colony.Get(bannerGoal.Owner).OnZombieSpawn(true);
                    return;
				}
			}
            Colony.Get(bannerGoal.Owner).OnZombieSpawn(false);
		}

        private static bool GetSpawnLocation(Banner primaryBanner, out Vector3Int positionFinal)
        {
            Vector3Int primaryPosition = primaryBanner.KeyLocation;
            int x = 0;
            int z = 0;

            IList<Banner> banners = BannerTracker.GetBanners();
            // Counts tries rejected for lying too close to a banner with followers.
            int failed = 0;

            positionFinal = Vector3Int.invalidPos;
            //change value for performance
            for (int i = 0; i < 40; i++)
            {
                x = Random.Next(OffsetMin1, OffsetMax2);
                z = Random.Next(OffsetMin1, OffsetMax2);

                Vector3Int position = primaryPosition.Add(x, 0, z);
                position.y = TerrainGenerator.GetHeight(position.x, position.z);
                bool nearBanner = false;
                for (int j = 0; j < banners.Count; j++)
                {
                    Banner banner = banners[j];
                    Colony colony = Colony.Get(banner.Owner);
                    // MaxPartAbs below 75 means every axis is within 74 blocks, which also rejects
                    // spots near the target banner itself when its colony has followers.
                    if ((banner.KeyLocation - position).MaxPartAbs < OffsetMin2
                        && colony.FollowerCount > 0)
                    {
                        failed++;
                        nearBanner = true;
                        break;
                    }
                }//for banners
                if (nearBanner) { continue; }
                
                for (int j = 0; j < offsets.Length; j++)
                {
                    Vector3Int toCheck = position.Add(0, offsets[j], 0);
                    if(AI.Loaded(toCheck))
                    {
                        if (AI.CanStandAt(toCheck))
                        {
                            positionFinal = toCheck;
                            return true;
                        }
                    }
                    else { break; } //don't check unloaded chunks
                }
            }//for search
            return (failed < 40);
        }

#endregion

    }//ZombieSpawner
}//namespace
