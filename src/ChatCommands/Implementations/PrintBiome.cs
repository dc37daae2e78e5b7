/*
 * Sends the caller the biome data for their current position, rounded to a Vector3Int, after a
 * permission check. Every path returns true. A message from the server itself is accepted but does
 * nothing.
 */
using Welremex.Chatting;
using Permissions;
using Welremex;

namespace ChatCommands.Implementations
{
    public class PrintBiome : IChatCommand
    {
        public PrintBiome ()
        {
        }

        public bool IsCommand (string chat)
        {
            return chat.StartsWith("/printbiome");
        }

        public bool TryDoCommand (NetworkID owner, string chat)
        {
            if (owner == NetworkID.Server) {
                return true;
            }

            if (!PermissionsManager.CheckAndWarnPermission(owner, "printbiome")) {
                return true;
            }

            var playerPosition = new Vector3Int(Players.GetPlayer(owner).Position);
            TerrainGenerator.SendBiomeData(owner, playerPosition);
            return true;
        }
    }
}
