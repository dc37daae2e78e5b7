/*
 * Handles /whitelist and /blacklist by routing on the "add" or "remove" prefix to one of four
 * handlers that share the same steps. Each handler requires an ID argument, checks a per-action
 * permission, parses the ID as a ulong Steam ID and rejects IDs that Steamworks does not report as
 * a valid individual account. It then names the target if it is a known player and updates
 * BlackAndWhitelisting. Blacklisting also sends a connected target a ushort tag of 32 before the
 * ID is listed.
 */
using System;
using System.Linq;
using Welremex;
using Welremex.Chatting;
using Steamworks;

namespace ChatCommands.Implementations
{
    public class WhiteBlackList : IChatCommand
    {
        public bool IsCommand(string chatItem)
        {
            // Matches both prefixes, so a bare or misspelled subcommand still reaches TryDoCommand
            // and gets the usage message.
            return (chatItem.StartsWith("/whitelist") || chatItem.StartsWith("/blacklist"));
        }
        public bool TryDoCommand(NetworkID id, string chatItem)
        {
            // These are prefix checks, so extra text right after the subcommand word still routes
            // here; for example, "/whitelist addx 123" goes to the add handler.
            if (chatItem.StartsWith("/whitelist add"))
            {
                return ProcessWhiteListAdd(id, chatItem);
            }
            if (chatItem.StartsWith("/whitelist remove"))
            {
                return ProcessWhiteListRemove(id, chatItem);
            }
            if (chatItem.StartsWith("/blacklist add"))
            {
                return ProcessBlackListAdd(id, chatItem);
            }
            if (chatItem.StartsWith("/blacklist remove"))
            {
                return ProcessBlackListRemove(id, chatItem);
            }
            // Unlike every other path, an unrecognised subcommand returns false after printing the
            // supported list.
            Chat.Send(id, "Supported commands: /whitelist add, /whitelist remove, /blacklist add, /blacklist remove", ChatSenderType.Server);
            return false;
        }
        private bool ProcessWhiteListAdd(NetworkID id, string chatItem)
        {
            // subItems[0] is the command word, [1] the subcommand and [2] the ID, so at least
            // three parts are required.
            var subItems = CommandManager.SplitCommand(chatItem, 3);
            if (subItems.Length > 2)
            {
                // Permission is checked before parsing, so a player without "whitelist.add" learns
                // nothing about whether the ID was well formed.
                if (!global::Permissions.PermissionsManager.CheckAndWarnPermission(id, "whitelist.add"))
                {
                    return true;
                }

                ulong steamid;
                // TryParse rejects negatives, non-digits and values above ulong.MaxValue.
                if (!ulong.TryParse(subItems[2], out steamid))
                {
                    Chat.Send(id, string.Format("Failed to parse [{0}] as ID", subItems[2]), ChatSenderType.Server);
                    return true;
                }
                var networkId = new NetworkID(new CSteamID(steamid));
                // A 64-bit value can parse and still be refused here when Steamworks reports it
                // invalid or of a non-individual account type, such as a group or game server ID.
                if (!networkId.steamID.IsValid() || networkId.steamID.GetEAccountType() != EAccountType.k_EAccountTypeIndividual)
                {
                    // The message echoes the numeric value held in the Steam ID rather than the
                    // raw argument text.
                    Chat.Send(id, string.Format("ID {0} was not a valid user account ID", networkId.steamID.m_SteamID), ChatSenderType.Server);
                    return true;
                }
                Players.Player otherPlayer;
                // TryGetPlayer decides between the named message and the "not connected before"
                // message; the whitelist is updated either way.
                if (Players.TryGetPlayer(networkId, out otherPlayer))
                {
                    Chat.Send(id, string.Format("Whitelisting {0} (named {1})", steamid, otherPlayer.Name), ChatSenderType.Server);
                }
                else
                {
                    Chat.Send(id, string.Format("Whitelisting {0} (not connected before)", steamid), ChatSenderType.Server);
                }
                // Runs for both known and unknown players, so an ID can be listed before its owner
                // ever joins.
                BlackAndWhitelisting.AddWhiteList(steamid);
            }
            else
            {
                // The same usage text is used by all four handlers, and it is sent without any
                // permission check.
                Chat.Send(id, "Expected format: /list add/remove id, missed ID", ChatSenderType.Server);
            }
            return true;
        }

        private bool ProcessWhiteListRemove(NetworkID id, string chatItem)
        {
            // Same steps as the add handler, differing only in the permission node, the wording
            // and the list call at the end.
            var subItems = CommandManager.SplitCommand(chatItem, 3);
            if (subItems.Length > 2)
            {
                if (!global::Permissions.PermissionsManager.CheckAndWarnPermission(id, "whitelist.remove"))
                {
                    return true;
                }
                ulong steamid;
                if (!ulong.TryParse(subItems[2], out steamid))
                {
                    Chat.Send(id, string.Format("Failed to parse [{0}] as ID", subItems[2]), ChatSenderType.Server);
                    return true;
                }
                var networkId = new NetworkID(new CSteamID(steamid));
                if (!networkId.steamID.IsValid() || networkId.steamID.GetEAccountType() != EAccountType.k_EAccountTypeIndividual)
                {
                    Chat.Send(id, string.Format("ID {0} was not a valid user account ID", networkId.steamID.m_SteamID), ChatSenderType.Server);
                    return true;
                }
                Players.Player otherPlayer;
                if (Players.TryGetPlayer(networkId, out otherPlayer))
                {
                    Chat.Send(id, string.Format("Removing {0} (named {1}) from the whitelist", steamid, otherPlayer.Name), ChatSenderType.Server);
                }
                else
                {
                    Chat.Send(id, string.Format("Removing {0} (not connected before) from the whitelist", steamid), ChatSenderType.Server);
                }
                BlackAndWhitelisting.RemoveWhiteList(steamid);
            }
            else
            {
                Chat.Send(id, "Expected format: /list add/remove id, missed ID", ChatSenderType.Server);
            }
            return true;
        }

        private bool ProcessBlackListAdd(NetworkID id, string chatItem)
        {
            var subItems = CommandManager.SplitCommand(chatItem, 3);
            if (subItems.Length > 2)
            {
                if (!global::Permissions.PermissionsManager.CheckAndWarnPermission(id, "blacklist.add"))
                {
                    return true;
                }
                ulong steamid;
                if (!ulong.TryParse(subItems[2], out steamid))
                {
                    Chat.Send(id, string.Format("Failed to parse [{0}] as ID", subItems[2]), ChatSenderType.Server);
                    return true;
                }
                var networkId = new NetworkID(new CSteamID(steamid));
                if (!networkId.steamID.IsValid() || networkId.steamID.GetEAccountType() != EAccountType.k_EAccountTypeIndividual)
                {
                    Chat.Send(id, string.Format("ID {0} was not a valid user account ID", networkId.steamID.m_SteamID), ChatSenderType.Server);
                    return true;
                }
                Players.Player otherPlayer;
                if (Players.TryGetPlayer(networkId, out otherPlayer))
                {
                    Chat.Send(id, string.Format("Blacklisting {0} (named {1})", steamid, otherPlayer.Name), ChatSenderType.Server);
                    // Only a currently connected blacklisted player is sent the tag-32 message;
                    // offline players are just added to the list.
                    if (otherPlayer.IsConnected)
                    {
                        using (ByteBuilder netWriter = ByteBuilder.Get())
                        {
                            netWriter.Write((ushort)32);
                            // Addressed to the Player object rather than the caller's NetworkID,
                            // so the message reaches the target, not the admin who typed the
                            // command.
                            NetworkWrapper.Send(netWriter.ToArray(), otherPlayer);
                        }
                    }
                }
                else
                {
                    Chat.Send(id, string.Format("Blacklisting {0} (not connected before)", steamid), ChatSenderType.Server);
                }
                // The ID is added whether or not the target was found or connected.
                BlackAndWhitelisting.AddBlackList(steamid);
            }
            else
            {
                Chat.Send(id, "Expected format: /list add/remove id, missed ID", ChatSenderType.Server);
            }
            return true;
        }

        private bool ProcessBlackListRemove(NetworkID id, string chatItem)
        {
            // Mirrors the blacklist add checks but sends nothing to the target; it only removes
            // the ID and reports the name if known.
            var subItems = CommandManager.SplitCommand(chatItem, 3);
            if (subItems.Length > 2)
            {
                if (!global::Permissions.PermissionsManager.CheckAndWarnPermission(id, "blacklist.remove"))
                {
                    return true;
                }
                ulong steamid;
                if (!ulong.TryParse(subItems[2], out steamid))
                {
                    Chat.Send(id, string.Format("Failed to parse [{0}] as ID", subItems[2]), ChatSenderType.Server);
                    return true;
                }
                var networkId = new NetworkID(new CSteamID(steamid));
                if (!networkId.steamID.IsValid() || networkId.steamID.GetEAccountType() != EAccountType.k_EAccountTypeIndividual)
                {
                    Chat.Send(id, string.Format("ID {0} was not a valid user account ID", networkId.steamID.m_SteamID), ChatSenderType.Server);
                    return true;
                }
                Players.Player otherPlayer;
                if (Players.TryGetPlayer(networkId, out otherPlayer))
                {
                    Chat.Send(id, string.Format("Removing {0} (named {1}) from the blacklist", steamid, otherPlayer.Name), ChatSenderType.Server);
                }
                else
                {
                    Chat.Send(id, string.Format("Removing {0} (not connected before) from the blacklist", steamid), ChatSenderType.Server);
                }
                BlackAndWhitelisting.RemoveBlackList(steamid);
            }
            else
            {
                Chat.Send(id, "Expected format: /list add/remove id, missed ID", ChatSenderType.Server);
            }
            return true;
        }
    }
}
