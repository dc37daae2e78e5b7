/*
 * Handles /time, whose only subcommand "add" checks the "time.add" permission, parses a float
 * number of hours and passes it to TimeCycle.AddTime. A missing amount, an unparsable amount or an
 * unknown subcommand falls out of the switch to the help text. Unlike other commands, this one
 * does not skip the server identity.
 */
using System;
using Welremex;
using Welremex.Chatting;

namespace ChatCommands.Implementations
{
    public class Time : IChatCommand
    {
        public bool IsCommand(string chat)
        {
            return chat.StartsWith("/time");
        }

        public bool TryDoCommand(NetworkID owner, string chat)
        {
            string[] subItems = CommandManager.SplitCommand(chat);
            if (subItems.Length < 2)
            {
                SendHelp(owner);
                return true;
            }

            switch (subItems[1])
            {
                case "add":
                    // The permission check comes before the amount is validated, so an unpermitted
                    // player is warned even for malformed input.
                    if (!global::Permissions.PermissionsManager.CheckAndWarnPermission(owner, "time.add"))
                    {
                        return true;
                    }
                    if (subItems.Length < 3)
                    {
                        break;
                    }

                    float time;
                    if (!float.TryParse(subItems[2], out time))
                    {
                        Chat.Send(owner, string.Format("Invalid command: Could not parse [{0}] as float.", subItems[2]), ChatSenderType.Server);
                        break;
                    }
                    TimeCycle.AddTime(time);
                    // Returning here skips the help text that every break path ends with.
                    return true;

                default:
                    break;
            }

            SendHelp(owner);
            return true;
        }

        private void SendHelp(NetworkID id)
        {
            Chat.Send(id, "Possible commands:", ChatSenderType.Server);
            Chat.Send(id, "[add xxx] Skip time by xxx (float) hours.", ChatSenderType.Server);
        }

    }
}
