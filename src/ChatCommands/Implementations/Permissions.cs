/*
 * Handles chat commands that add or remove a user's permissions and groups, set a user's group, or
 * reload permission data. IsCommand and TryDoCommand match the same six prefixes. TryDoCommand
 * passes the message to one handler. Each handler splits the text, checks the caller's own right
 * to act, resolves the target with GetSubject and then calls PermissionsManager with both the
 * caller and the target. A target name is optional: without a third word, the caller acts on
 * themselves.
 */
using Welremex.Chatting;
using Permissions;

namespace ChatCommands.Implementations
{
    public class Permissions : IChatCommand
    {
        public Permissions ()
        {
        }

        /// <summary>
        /// Matching is by prefix only, so any text that begins with one of these words counts as a
        /// command, including "/addgroupx".
        /// </summary>
        public bool IsCommand (string chatItem)
        {
            return chatItem.StartsWith("/addpermission")
                   || chatItem.StartsWith("/removepermission") 
                   || chatItem.StartsWith("/addgroup")
                   || chatItem.StartsWith("/setgroup")
                   || chatItem.StartsWith("/removegroup")
                   || chatItem.StartsWith("/reloadpermissions");
        }

        /// <summary>
        /// Returns true whenever a prefix matched, even when the handler refused the caller or
        /// found no target, so a matched command counts as handled. It returns false only when no
        /// prefix applies.
        /// </summary>
        public bool TryDoCommand (NetworkID id, string chatItem)
        {
            if (chatItem.StartsWith("/addpermission")) {
                AddPermission(id, chatItem);
                return true;
            }

            if (chatItem.StartsWith("/addgroup")) {
                AddGroup(id, chatItem);
                return true;
            }

            if (chatItem.StartsWith("/setgroup")) {
                SetGroup(id, chatItem);
                return true;
            }

            if (chatItem.StartsWith("/removegroup")) {
                RemoveGroup(id, chatItem);
                return true;
            }

            if (chatItem.StartsWith("/removepermission")) {
                RemovePermission(id, chatItem);
                return true;
            }

            if (chatItem.StartsWith("/reloadpermissions")) {
                ReloadPermissions(id);
                return true;
            }

            return false;
        }


        public void AddPermission (NetworkID id, string chatItem) {
            string[] split = CommandManager.SplitCommand(chatItem, 3);
            // The checked permission ends with the second word of the command, so the right to
            // grant is checked per permission: "/addpermission build Bob" requires
            // "permissions.addpermission.build".
            if (!PermissionsManager.CheckAndWarnPermission(id, "permissions.addpermission."+ split[1])) {
                return;
            }

            // GetSubject has already told the caller when the name matched no player, so returning
            // here sends no further message.
            NetworkID subject = GetSubject(id, split);
            if (subject == NetworkID.Invalid) {
                return;
            }

            PermissionsManager.AddPermissionToUser(id, subject, split[1]);
        }

        public void RemovePermission (NetworkID id, string chatItem) {
            string[] split = CommandManager.SplitCommand(chatItem, 3);
            if (!PermissionsManager.CheckAndWarnPermission(id, "permissions.removepermission."+ split[1])) {
                return;
            }

            NetworkID subject = GetSubject(id, split);
            if (subject == NetworkID.Invalid) {
                return;
            }

            PermissionsManager.RemovePermissionOfUser(id, subject, split[1]);
        }

        public void AddGroup (NetworkID id, string chatItem) {
            string[] split = CommandManager.SplitCommand(chatItem, 3);
            if (!PermissionsManager.CheckAndWarnPermission(id, "permissions.addgroup."+ split[1])) {
                return;
            }

            NetworkID subject = GetSubject(id, split);
            if (subject == NetworkID.Invalid) {
                return;
            }

            PermissionsManager.AddGroupToUser(id, subject, split[1]);                
        }

        public void SetGroup (NetworkID id, string chatItem) {
            string[] split = CommandManager.SplitCommand(chatItem, 3);
            // Unlike the other handlers, this check has no group suffix, so one permission covers
            // setting any group.
            if (!PermissionsManager.CheckAndWarnPermission(id, "permissions.setgroup")) {
                return;
            }

            NetworkID subject = GetSubject(id, split);
            if (subject == NetworkID.Invalid) {
                return;
            }

            PermissionsManager.SetGroupOfUser(id, subject, split[1]);
        }

        public void RemoveGroup (NetworkID id, string chatItem) {
            string[] split = CommandManager.SplitCommand(chatItem, 3);
            if (!PermissionsManager.CheckAndWarnPermission(id, "permissions.removegroup."+ split[1])) {
                return;
            }

            NetworkID subject = GetSubject(id, split);
            if (subject == NetworkID.Invalid) {
                return;
            }

            PermissionsManager.RemoveGroupOfUser(id, subject, split[1]);
        }

        /// <summary>
        /// Takes no arguments; anything after the command word is ignored.
        /// </summary>
        public void ReloadPermissions (NetworkID id) {
            if (!PermissionsManager.CheckAndWarnPermission(id, "permissions.reload")) {
                return;
            }

            PermissionsManager.Reload();
        }

        /// <summary>
        /// Returns the caller when the command has fewer than three words, or the matched player
        /// otherwise. If the name matches nobody, it messages the caller and returns
        /// NetworkID.Invalid, which every caller treats as a signal to stop.
        /// </summary>
        static NetworkID GetSubject (NetworkID self, string[] splits)
        {
            if (splits.Length<3) {
                return self;
            }

            Players.Player player;
            if(Players.TryMatchName(splits[2], out player)) {
                return player.ID;
            }

            Chat.Send(self, string.Format("Failed to find player named [{0}]", splits[2]), ChatSenderType.Server);
            return NetworkID.Invalid;
        }
    }
}
