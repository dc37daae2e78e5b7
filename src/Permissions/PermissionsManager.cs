/*
 * Loads permission groups from the settings file and per-user entries from the world save, answers
 * permission checks, and lets commands change a user's permissions or groups, saving and
 * announcing each change. Reload must run before any other static member, because it creates the
 * Users and Groups dictionaries and resolves the three default groups. A user with no entry is
 * checked against the shared DefaultNormal group. The first change to such a user stores a copy of
 * that group as the user's own entry, so these changes leave the registered group as it was.
 * Groups refer to their parents by name, and those names are looked up in Groups at check time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Welremex.JSON;

namespace Permissions
{
    public static class PermissionsManager
    {

        /// <summary>
        /// Wraps a permission string. A held permission grants every requested permission whose
        /// text starts with it, so holding "cheats" grants "cheats.enable", and also any other
        /// string that begins with those same characters.
        /// </summary>
        public struct Permission : IEquatable<Permission>
        {
            string str;

            public Permission(string str)
            {
                this.str = str;
            }

            /// <summary>
            /// Lets string literals be passed wherever a Permission is expected, as
            /// CheckAndWarnPermission does with "cheats.enable".
            /// </summary>
            public static implicit operator Permission(string str)
            {
                return new Permission(str);
            }

            /// <summary>
            /// Returns true when test is the broader grant: this permission's text must begin with
            /// test's text, not the other way round.
            /// </summary>
            public bool IsContainedBy(Permission test)
            {
                return str.StartsWith(test.str);
            }

            public override string ToString()
            {
                return str;
            }

            public JSONNode ToJSON()
            {
                return new JSONNode(NodeType.Object).SetAs(str);
            }

            public override bool Equals(object obj)
            {
                return obj is Permission && Equals((Permission)obj);
            }

            /// <summary>
            /// Equality is an exact string comparison. RemovePermission relies on it, unlike the
            /// prefix match that permission checks use.
            /// </summary>
            public bool Equals(Permission other)
            {
                return string.Equals(str, other.str, StringComparison.InvariantCulture);
            }

            public override int GetHashCode()
            {
                return str.GetHashCode();
            }
        }

        /// <summary>
        /// Ordered list of grants. Add does no duplicate check, so the same permission can appear
        /// more than once.
        /// </summary>
        public class PermissionsList
        {
            List<Permission> Permissions;

            /// <summary>
            /// Reads a JSON array whose items are taken as strings and turned into Permissions
            /// through the implicit conversion.
            /// </summary>
            public PermissionsList(JSONNode node)
            {
                this.Permissions = new List<Permission>(node.ChildCount);
                foreach (JSONNode item in node.LoopArray())
                {
                    this.Permissions.Add(item.GetAs<string>());
                }
            }

            public PermissionsList()
            {
                this.Permissions = new List<Permission>();
            }

            /// <summary>
            /// Builds a new list holding the same entries, so adding to or removing from the copy
            /// does not change the source list.
            /// </summary>
            public PermissionsList(PermissionsList list)
            {
                this.Permissions = new List<Permission>(list.Permissions);
            }

            /// <summary>
            /// Scans the list in order and returns true at the first held entry that is a prefix of
            /// the requested permission.
            /// </summary>
            public bool HasPermission(Permission permission)
            {
                for (int i = 0; i < Permissions.Count; i++)
                {
                    if (permission.IsContainedBy(Permissions[i]))
                        return true;
                }
                return false;
            }

            /// <summary>
            /// Removes only the first exact match. If the list holds "build" and the caller removes
            /// "build.wall", nothing is equal, so the result is false and "build.wall" is still
            /// granted through "build".
            /// </summary>
            public bool RemovePermission(Permission permission)
            {
                for (int i = 0; i < Permissions.Count; i++)
                {
                    if (Permissions[i].Equals(permission))
                    {
                        Permissions.RemoveAt(i);
                        return true;
                    }
                }
                return false;
            }

            public void Add(Permission permission)
            {
                Permissions.Add(permission);
            }

            /// <summary>
            /// Writes an array in list order, the same shape the JSON constructor reads back.
            /// </summary>
            public JSONNode ToJSON()
            {
                JSONNode node = new JSONNode(NodeType.Array);
                for (int i = 0; i < Permissions.Count; i++)
                {
                    node.Add(Permissions[i].ToJSON());
                }
                return node;
            }
        }

        /// <summary>
        /// Serves both as a named group and as a single user's entry. Its own permissions are
        /// checked first, then each parent group by name. Either field stays null when its JSON key
        /// is absent.
        /// </summary>
        public class PermissionsGroup
        {
            PermissionsList Permissions;
            List<string> ParentGroups;

            /// <summary>
            /// Both keys are optional: "includes" is an array of group names and "permissions" is
            /// an array of permission strings. A missing key leaves its field null, and every other
            /// method checks for that.
            /// </summary>
            public PermissionsGroup(JSONNode node)
            {
                JSONNode temp;
                if (node.GetChild("includes", out temp))
                {
                    ParentGroups = new List<string>();
                    foreach (JSONNode item in temp.LoopArray())
                    {
                        ParentGroups.Add(item.GetAs<string>());
                    }
                }
                if (node.GetChild("permissions", out temp))
                {
                    Permissions = new PermissionsList(temp);
                }
            }

            private PermissionsGroup() { }

            /// <summary>
            /// Creates new lists for both fields, so later edits to the copy's lists or permission
            /// set don't reach the original. Null fields stay null in the copy.
            /// </summary>
            public PermissionsGroup Copy()
            {
                PermissionsGroup copy = new PermissionsGroup();
                if (ParentGroups != null)
                    copy.ParentGroups = new List<string>(ParentGroups);
                if (Permissions != null)
                    copy.Permissions = new PermissionsList(Permissions);
                return copy;
            }

            /// <summary>
            /// Checks the group's own list, then recurses into each parent in order, which also
            /// covers the parents' parents. Every included name must be registered in Groups, or
            /// the dictionary indexer throws KeyNotFoundException.
            /// </summary>
            public bool HasPermission(Permission permission)
            {
                if (Permissions != null && Permissions.HasPermission(permission))
                    return true;
                if (ParentGroups != null)
                {
                    for (int i = 0; i < ParentGroups.Count; i++)
                    {
                        if (Groups[ParentGroups[i]].HasPermission(permission))
                            return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// Only the group's own list is searched. A permission inherited from a parent can't be
            /// removed this way, and the result is then false.
            /// </summary>
            public bool RemovePermission(Permission permission)
            {
                if (Permissions != null)
                    return Permissions.RemovePermission(permission);
                return false;
            }

            public void AddPermission(Permission permission)
			{
				if (Permissions == null)
                {
					Permissions = new PermissionsList();
				}
				Permissions.Add(permission);
            }

            public void AddGroup(string group)
            {
                if (ParentGroups == null)
                {
                    ParentGroups = new List<string>();
                }
                ParentGroups.Add(group);
            }

            /// <summary>
            /// Replaces all parents with the one given. For a user whose entry was copied from the
            /// default group, this also drops the includes copied from that group.
            /// </summary>
            public void SetGroup(string group)
            {
                if (ParentGroups == null)
                    ParentGroups = new List<string>();
                else
                    ParentGroups.Clear();
                ParentGroups.Add(group);
            }

            /// <summary>
            /// Removes the first matching name. It does nothing when the name is absent or the
            /// group has no parents.
            /// </summary>
            public void RemoveGroup(string group)
            {
                if (ParentGroups != null)
                {
                    for (int i = 0; i < ParentGroups.Count; i++)
                    {
                        if (ParentGroups[i] == group)
                        {
                            ParentGroups.RemoveAt(i);
                            return;
                        }
                    }
                }
            }

            /// <summary>
            /// Writes only the non-null parts, so a group that was read without "includes" or
            /// "permissions" is saved without them too.
            /// </summary>
            public JSONNode ToJSON()
            {
                JSONNode node = new JSONNode(NodeType.Object);

                if (ParentGroups != null)
                {
                    JSONNode grpNode = new JSONNode(NodeType.Array);
                    node["includes"] = grpNode;
                    for (int i = 0; i < ParentGroups.Count; i++)
                    {
                        grpNode.Add(new JSONNode(NodeType.Object).SetAs(ParentGroups[i]));
                    }
                }

                if (Permissions != null)
                {
                    node["permissions"] = Permissions.ToJSON();
                }

                return node;
            }
        }

        /// <summary>
        /// Per-user entries keyed by network ID. They are rebuilt from the save file on every
        /// Reload.
        /// </summary>
        static Dictionary<NetworkID, PermissionsGroup> Users;
        static Dictionary<string, PermissionsGroup> Groups;
        /// <summary>
        /// These three hold the very objects stored in Groups, not copies, so they must be copied
        /// before any change.
        /// </summary>
        static PermissionsGroup DefaultNormal;
        static PermissionsGroup DefaultConsole;
        static PermissionsGroup DefaultLocalHost;

        /// <summary>
        /// Rebuilds both dictionaries from scratch. The top-level key "defaults" is reserved for
        /// the three default group names, and every other key is read as a group definition.
        /// </summary>
        public static void Reload()
        {
            Users = new Dictionary<NetworkID, PermissionsGroup>();
            Groups = new Dictionary<string, PermissionsGroup>();

            JSONNode file = JSON.Deserialize("gamedata/settings/permissiongroups.json");

            string normal = null;
            string console = null;
            string localhost = null;

            foreach (var item in file.LoopObject())
            {
                switch (item.Key)
                {
                    case "defaults":
                        normal = item.Value.GetAs<string>("normal");
                        console = item.Value.GetAs<string>("console");
                        localhost = item.Value.GetAs<string>("localhost");
                        break;
                    default:
                        RegisterGroup(item.Key, new PermissionsGroup(item.Value));
                        break;
                }
            }

            // The per-world users file is read only when Deserialize reports success, so Users
            // otherwise stays empty. Keys that NetworkID.TryParse rejects are skipped.
            if (JSON.Deserialize(string.Format("gamedata/savegames/{0}/permissionusers.json", ServerManager.WorldName), out file, false))
            {
                foreach (var item in file.LoopObject())
                {
                    NetworkID id;
                    if (NetworkID.TryParse(item.Key, out id))
                    {
                        Users[id] = new PermissionsGroup(item.Value);
                    }
                }
            }

            // Each default name must be a registered group. An unknown name throws
            // KeyNotFoundException, and a file with no "defaults" entry leaves the names null,
            // which makes the indexer throw ArgumentNullException.
            DefaultNormal = Groups[normal];
            DefaultConsole = Groups[console];
            DefaultLocalHost = Groups[localhost];

            // The server and local host IDs get their own entries when the save has none. These
            // are copied from the console and localhost defaults, so later edits leave those
            // groups as they were.
            if (!Users.ContainsKey(NetworkID.Server))
            {
                Users[NetworkID.Server] = DefaultConsole.Copy();
            }
            if (!Users.ContainsKey(NetworkID.LocalHost))
            {
                Users[NetworkID.LocalHost] = DefaultLocalHost.Copy();
            }
        }

        /// <summary>
        /// Registering an existing name replaces the old group under that name.
        /// </summary>
        public static void RegisterGroup(string name, PermissionsGroup group)
        {
            Groups[name] = group;
        }

		/// <summary>
		/// A user who already has an entry gets the grant appended. Otherwise the new entry is a
		/// copy of DefaultNormal plus the grant. The whole users file is then rewritten, and both
		/// the owner and the changer are told.
		/// </summary>
		public static void AddPermissionToUser(NetworkID changer, NetworkID owner, Permission permission)
        {
            PermissionsGroup user;
            if (Users.TryGetValue(owner, out user))
            {
                user.AddPermission(permission);
            }
            else
            {
                PermissionsGroup copy = DefaultNormal.Copy();
                copy.AddPermission(permission);
                Users[owner] = copy;
            }
			SaveUsers();
			Welremex.Chatting.Chat.Send(owner, string.Format("You gained permission [{0}]", permission), Welremex.Chatting.ChatSenderType.Server);
			Welremex.Chatting.Chat.Send(changer, string.Format("Added permission [{0}] to [{1}]", permission, owner), Welremex.Chatting.ChatSenderType.Server);
        }

        /// <summary>
        /// A user with no entry is only checked against the default group, so there is nothing of
        /// that user's own to remove.
        /// </summary>
        public static void RemovePermissionOfUser(NetworkID changer, NetworkID owner, Permission permission)
        {
            PermissionsGroup user;
            if (!Users.TryGetValue(owner, out user))
            {
                Welremex.Chatting.Chat.Send(changer, "Player does not have any specific permissions, try setting to a group with less permissions.", Welremex.Chatting.ChatSenderType.Server);
                return;
            }
            if (user.RemovePermission(permission))
            {
                SaveUsers();
                Welremex.Chatting.Chat.Send(owner, string.Format("You lost permission [{0}]", permission), Welremex.Chatting.ChatSenderType.Server);
                Welremex.Chatting.Chat.Send(changer, string.Format("Removed permission [{0}] from [{1}]", permission, owner), Welremex.Chatting.ChatSenderType.Server);
            }
            else
            {
                Welremex.Chatting.Chat.Send(changer, string.Format("<color=red>Failed to remove permission [{0}], player did not have it. Maybe you meant a more general permission, or one granted by a group.</color>", permission), Welremex.Chatting.ChatSenderType.Server);
            }
        }

        /// <summary>
        /// The group name must be registered. Parents the user already has are kept and the new one
        /// is appended, without any check for duplicates.
        /// </summary>
        public static void AddGroupToUser(NetworkID changer, NetworkID owner, string newGroup)
        {
            if (!Groups.ContainsKey(newGroup))
            {
                Welremex.Chatting.Chat.Send(changer, string.Format("<color=red>Failed to add user to group [{0}], it does not exist.</color>", newGroup), Welremex.Chatting.ChatSenderType.Server);
                return;
            }
            PermissionsGroup user;
            if (Users.TryGetValue(owner, out user))
            {
                user.AddGroup(newGroup);
            }
            else
            {
                PermissionsGroup copy = DefaultNormal.Copy();
                copy.AddGroup(newGroup);
                Users[owner] = copy;
            }
            SaveUsers();
            Welremex.Chatting.Chat.Send(owner, string.Format("You were added to group [{0}]", newGroup), Welremex.Chatting.ChatSenderType.Server);
            Welremex.Chatting.Chat.Send(changer, string.Format("Added [{0}] to group [{1}]", owner, newGroup), Welremex.Chatting.ChatSenderType.Server);
        }

        /// <summary>
        /// Same flow as AddGroupToUser, except that SetGroup leaves the new group as the user's
        /// only parent.
        /// </summary>
        public static void SetGroupOfUser(NetworkID changer, NetworkID owner, string newGroup)
        {
            if (!Groups.ContainsKey(newGroup))
            {
                Welremex.Chatting.Chat.Send(changer, string.Format("<color=red>Failed to set user to group [{0}], it does not exist.</color>", newGroup), Welremex.Chatting.ChatSenderType.Server);
                return;
            }
            PermissionsGroup user;
            if (Users.TryGetValue(owner, out user))
            {
                user.SetGroup(newGroup);
            }
            else
            {
                PermissionsGroup copy = DefaultNormal.Copy();
                copy.SetGroup(newGroup);
                Users[owner] = copy;
            }
            SaveUsers();
            Welremex.Chatting.Chat.Send(owner, string.Format("You were set to group [{0}]", newGroup), Welremex.Chatting.ChatSenderType.Server);
            Welremex.Chatting.Chat.Send(changer, string.Format("Set [{0}] to group [{1}]", owner, newGroup), Welremex.Chatting.ChatSenderType.Server);
        }

        /// <summary>
        /// For a user with no entry, a copy of DefaultNormal is still stored and saved, even when
        /// that copy did not include the group.
        /// </summary>
        public static void RemoveGroupOfUser(NetworkID changer, NetworkID owner, string groupToRemove)
        {
            if (!Groups.ContainsKey(groupToRemove))
            {
                Welremex.Chatting.Chat.Send(changer, string.Format("<color=red>Failed to remove user from group [{0}], it does not exist.</color>", groupToRemove), Welremex.Chatting.ChatSenderType.Server);
                return;
            }
            PermissionsGroup user;
            if (Users.TryGetValue(owner, out user))
            {
                user.RemoveGroup(groupToRemove);
            }
            else
            {
                PermissionsGroup copy = DefaultNormal.Copy();
                copy.RemoveGroup(groupToRemove);
                Users[owner] = copy;
            }
            SaveUsers();
            Welremex.Chatting.Chat.Send(owner, string.Format("You were remove from group [{0}]", groupToRemove), Welremex.Chatting.ChatSenderType.Server);
            Welremex.Chatting.Chat.Send(changer, string.Format("Removed [{0}] from group [{1}]", owner, groupToRemove), Welremex.Chatting.ChatSenderType.Server);
        }

        /// <summary>
        /// A user with no entry falls back to the shared default group.
        /// </summary>
        public static bool HasPermission(NetworkID owner, Permission permission)
        {
            PermissionsGroup user;
            if (Users.TryGetValue(owner, out user))
                return user.HasPermission(permission);
            else
                return DefaultNormal.HasPermission(permission);
        }

        /// <summary>
        /// When the check fails, the warning depends on a second check: a user who holds
        /// "cheats.enable", matched by the same prefix rule, is told how to turn cheats on, and
        /// anyone else gets the name of the missing permission.
        /// </summary>
        public static bool CheckAndWarnPermission(NetworkID owner, Permission permission)
        {
            if (HasPermission(owner, permission))
                return true;

            if (HasPermission(owner, "cheats.enable"))
                Welremex.Chatting.Chat.Send(owner, "<color=orange>You do not have the permission to do that, but to enable cheats type [/cheats on]</color>", Welremex.Chatting.ChatSenderType.Server);
            else
                Welremex.Chatting.Chat.Send(owner, string.Format("<color=red>You do not have the permission [{0}] to do that.</color>", permission), Welremex.Chatting.ChatSenderType.Server);

            return false;
        }

        /// <summary>
        /// Rewrites the full file from every entry. Keys come from NetworkID.ToString, and Reload
        /// parses them back with TryParse.
        /// </summary>
        public static void SaveUsers()
        {
            JSONNode saveResult = new JSONNode(NodeType.Object);
            foreach (var item in Users)
            {
                saveResult[item.Key.ToString()] = item.Value.ToJSON();
            }
            JSON.Serialize(string.Format("gamedata/savegames/{0}/permissionusers.json", ServerManager.WorldName), saveResult);
        }
    }
}
