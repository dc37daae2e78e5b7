/*
 * Handles the /setflight chat command. It parses a true/false argument, checks the "setflight"
 * permission only when enabling, and sends the requesting client a network message made of a
 * ushort tag of 30 followed by the flag.
 */
using System;
using System.Linq;
using Welremex;
using Welremex.Chatting;

namespace ChatCommands.Implementations
{
    public class SetFlight : IChatCommand
    {
        public bool IsCommand(string chatItem)
        {
            return chatItem.StartsWith("/setflight");
        }
        public bool TryDoCommand(NetworkID id, string chatItem)
        {
            // Commands from the server identity are reported as handled without doing anything.
            if (id == NetworkID.Server)
            {
                return true;
            }
            var subItems = CommandManager.SplitCommand(chatItem);
            if (subItems.Length < 2)
            {
                Chat.Send(id, "Possible commands:", ChatSenderType.Server);
                Chat.Send(id, "[/setflight x] Enable/disable flight, where x is true or false", ChatSenderType.Server);
                return true;
            }

            bool flight;
            if (!bool.TryParse(subItems[1], out flight))
            {
                Chat.Send(id, string.Format("Couldn't read [{0}] as true or false.", subItems[1]), ChatSenderType.Server);
                return true;
            }

            // Turning flight off needs no permission; only true is gated, and a denied check has
            // already warned the player.
            if (flight && !global::Permissions.PermissionsManager.CheckAndWarnPermission(id, "setflight"))
            {
                return true;
            }
            
            using (ByteBuilder netWriter = ByteBuilder.Get())
            {
                netWriter.Write((ushort)30);
                netWriter.Write(flight);
                NetworkWrapper.Send(netWriter.ToArray(), id);
            }
            return true;
        }


    }
}
