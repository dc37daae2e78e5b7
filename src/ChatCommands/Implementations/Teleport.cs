/*
 * Handles /teleport and also exposes static helpers that other code can call to move a player.
 * TryDoCommand picks a form by argument count: four parts mean x y z coordinates, and two parts
 * with "banner" mean the player's banner. Each form checks its own permission before calling
 * TeleportTo, which sends the client a ushort tag of 2 followed by the position. Anything else
 * prints help.
 */
using System;
using System.Linq;
using Permissions;
using Welremex;
using Welremex.Chatting;

namespace ChatCommands.Implementations
{
    public class Teleport : IChatCommand
    {
        public static void TeleportToBase(NetworkID id)
        {
            // Falls back to the terrain spawn location when the player has no tracked banner.
            Banner banner = BannerTracker.Get(id);
            if (banner == null)
            {
                TeleportTo(id, TerrainGenerator.GetSpawnLocation().VectorD);
            } else
            {
                TeleportTo(id, banner.KeyLocation.VectorD);
            }
        }

        public static void TeleportTo(NetworkID id, Vector3Double position)
        {
            using (ByteBuilder netWriter = ByteBuilder.Get())
            {
                netWriter.Write((ushort)2);
                netWriter.Write(position);
                NetworkWrapper.Send(netWriter.ToArray(), id);
            }
        }

        public bool IsCommand(string chat)
        {
            return chat.StartsWith("/teleport");
        }

        public bool TryDoCommand(NetworkID owner, string chat)
        {
            if (owner == NetworkID.Server)
            {
                return true;
            }
            string[] subItems = CommandManager.SplitCommand(chat);
            // The length includes the command word, so "/teleport 10 64 -5" splits into four
            // parts.
            if (subItems.Length == 4)
            {
                if (!PermissionsManager.CheckAndWarnPermission(owner, "teleport.position"))
                {
                    return true;
                }
                Vector3Double pos;
                // Any coordinate that fails to convert aborts the whole teleport; pos is only used
                // after all three are set.
                try
                {
                    pos.x = subItems[1].ChangeType<Double>();
                    pos.y = subItems[2].ChangeType<Double>();
                    pos.z = subItems[3].ChangeType<Double>();
                } catch (Exception)
                {
                    Chat.Send(owner, "Failed to parse arguments as position", ChatSenderType.Server);
                    return true;
                }

                TeleportTo(owner, pos);

            } else if (subItems.Length == 2 && subItems[1] == "banner")
            {
                if (!PermissionsManager.CheckAndWarnPermission(owner, "teleport.banner"))
                {
                    return true;
                }
                TeleportToBase(owner);
            } else {
                SendHelp(owner);
            }
            // Always reports the command as handled, even after help or a denied permission.
            return true;
        }
        private void SendHelp(NetworkID id)
        {
            Chat.Send(id, "Possible commands:", ChatSenderType.Server);
            Chat.Send(id, "[/teleport x y z] Teleport to location at x, y, z coordinates.", ChatSenderType.Server);
            Chat.Send(id, "[/teleport banner] Teleport to banner.", ChatSenderType.Server);
        }
    }
}
