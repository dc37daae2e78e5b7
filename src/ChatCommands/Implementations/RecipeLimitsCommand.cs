/*
 * Lets a player view, set or reset their own NPC crafting limits for item types through chat.
 * TryDoCommand splits the message and switches on its exact first word to one of three handlers.
 * Each handler checks its own permission and validates the argument count, showing the help text
 * on a mismatch. It then resolves the item type and reads or writes RecipeLimits under the
 * sender's id. Type index 0 is dropped silently by every handler.
 */
using Welremex.Chatting;
using Permissions;
using Welremex;

namespace ChatCommands.Implementations
{
    public class RecipeLimitsCommand : IChatCommand
    {
        public RecipeLimitsCommand ()
        {
        }

        public bool IsCommand (string chat)
        {
            return chat.StartsWith("/setlimit") || 
                chat.StartsWith("/resetlimit") || 
                chat.StartsWith("/getlimit");
        }

        public bool TryDoCommand (NetworkID owner, string chat)
        {
            // Server-sent messages are accepted but have no effect, since every limit is read and
            // written under the sender's id.
            if (owner == NetworkID.Server) {
                return true;
            }

            var subArguments = CommandManager.SplitCommand(chat);
            // IsCommand matches prefixes, but this switch needs the exact word, so "/setlimits 5
            // 10" passes IsCommand yet returns false here.
            switch (subArguments[0]) {
                case "/setlimit": {
                        SetLimit(owner, subArguments);
                        return true;
                    }

                case "/getlimit": {
                        GetLimit(owner, subArguments);
                        return true;
                    }

                case "/resetlimit": {
                        ResetLimit(owner, subArguments);
                        return true;
                    }

                default: {
                        return false;
                    }
            }
        }

        /// <summary>
        /// Shows the current limit of a certain type
        /// </summary>
        /// <param name="id">Owner</param>
        /// <param name="subArguments">Sub arugments {type}</param>
        private void GetLimit(NetworkID id, string[] subArguments)
        {
            if(!PermissionsManager.CheckAndWarnPermission(id, "getlimit")) {
                return;
            }

            // Exactly one argument is required; "/getlimit" alone or with extra words gets the
            // help text instead.
            if (subArguments.Length != 2) {
                SendHelp(id);
                return;
            }

            ushort type;
            // Unlike SetLimit, this only looks up type names; a numeric index is not parsed
            // directly.
            if (!ItemTypes.IndexLookup.TryGetIndex(subArguments[1], out type)) { 
                Chat.Send(id, string.Format("Could not parse [{0}] as type.", subArguments[1]), ChatSenderType.Server);
                return;
            }

            if (type == 0) {
                return;
            }

            // Shows the caller's current limit next to the item type's default so the two can be
            // compared.
            int limit   = RecipeLimits.GetLimit(id, type);
            int def     = ItemTypesServer.GetLimit(type);

            Chat.Send(id, string.Format("NPC crafting limit of [{0}]: {1} (default:{2})", subArguments[1], limit, def), ChatSenderType.Server);
        }

        /// <summary>
        /// Resets the current limit of a certain type
        /// </summary>
        /// <param name="id">Owner</param>
        /// <param name="subArguments">Sub arugments {type}</param>
        private void ResetLimit(NetworkID id, string[] subArguments)
        {
            if(!PermissionsManager.CheckAndWarnPermission(id, "resetlimit")) {
                return;
            }

            if (subArguments.Length != 2) {
                SendHelp(id);
                return;
            }

            ushort type;
            if (!ItemTypes.IndexLookup.TryGetIndex(subArguments[1], out type)) { 
                Chat.Send(id, string.Format("Could not parse [{0}] as type.", subArguments[1]), ChatSenderType.Server);
                return;
            }

            if (type == 0) {
                return;
            }

            // Reading the limit before and after the reset lets the message show both the old
            // value and the one the reset leaves.
            int prev  = RecipeLimits.GetLimit(id, type);
            RecipeLimits.ResetLimit(id, type);
            int limit = RecipeLimits.GetLimit(id, type);

            Chat.Send(id, 
                string.Format("Resetted limit of [{0}] from {1} to {2}", subArguments[1], prev, limit),
                ChatSenderType.Server
            );
        }

        /// <summary>
        /// Sets the current limit of a certain type
        /// </summary>
        /// <param name="id">Owner</param>
        /// <param name="subArguments">Sub arugments {type, limit}</param>
        private void SetLimit(NetworkID id, string[] subArguments)
        {
            if (!PermissionsManager.CheckAndWarnPermission(id, "setlimit")) {
                return;
            }

            // Words beyond the limit are allowed; only a fourth word equal to "silent" changes
            // behaviour.
            if (subArguments.Length < 3) {
                SendHelp(id);
                return;
            }

            // Messages are suppressed only when there are exactly four words and the last is
            // "silent". "/setlimit planks 10 silent" sets the limit quietly, while adding a fifth
            // word turns the messages back on.
            bool showMessages = (subArguments.Length != 4 || subArguments[3] != "silent");

            ushort type;
            // A numeric index is tried first, then a type name; the type is rejected only if both
            // fail.
            if (!ushort.TryParse(subArguments[1], out type)    && 
                !ItemTypes.IndexLookup.TryGetIndex(subArguments[1], out type)) { 

                if (showMessages) {
                    Chat.Send(id, string.Format("Could not parse [{0}] as type.", subArguments[1]), ChatSenderType.Server);
                }
    
                return;
            }

            int maxItems;
            if (!int.TryParse(subArguments[2], out maxItems)) {
                if (showMessages) {
                    Chat.Send(id, string.Format("Could not parse [{0}] as limit.", subArguments[2]), ChatSenderType.Server);
                }
                return;
            }

            // -1 means no limit and becomes int.MaxValue before the range check, so only values
            // below -1 reach the error: -5 is rejected, while -1 stores 2147483647.
            if (maxItems == -1) {
                maxItems = int.MaxValue;
            }

            if (maxItems < 0) {
                if (showMessages) {
                    Chat.Send(id, "Limit invalid; must be atleast -1 (infinite)", ChatSenderType.Server);
                }
                return;
            }

            // Type 0 is checked only after the limit is parsed, so a bad limit on type 0 still
            // produces an error message.
            if (type == 0) {
                return;
            }

            // The old limit is read before writing so the message can show both values.
            int prev = RecipeLimits.GetLimit(id, type);
            RecipeLimits.SetLimit(id, type, maxItems);
            if (showMessages) {
                Chat.Send(id, string.Format("Set limit of [{0}] from {1} to {2} items", subArguments[1], prev, maxItems), ChatSenderType.Server);
            }
        }

        /// <summary>
        /// Shows the possible commands
        /// </summary>
        private void SendHelp(NetworkID id)
        {
            Chat.Send(id, "Possible commands:", ChatSenderType.Server);
            Chat.Send(id, "[/setlimit xxx yyy] Set the npc crafting limit of type xxx to yyy items. Use -1 for maximum", ChatSenderType.Server);
            Chat.Send(id, "[/getlimit xxx] Returns the npc crafting limit of type xxx.", ChatSenderType.Server);
            Chat.Send(id, "[/resetlimit xxx] Resets the npc crafting limit of type xxx.", ChatSenderType.Server);
        }
    }
}
