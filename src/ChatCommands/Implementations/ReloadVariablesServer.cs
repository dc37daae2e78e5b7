/*
 * Reloads the tracked server variables through General.Settings.VariablesTracker when the sender
 * holds "reloadvariablesserver". It always returns true, so a refused command is still reported as
 * handled.
 */
using Permissions;

namespace ChatCommands.Implementations
{
    public class ReloadVariablesServer : IChatCommand
    {
        public ReloadVariablesServer()
        {
        }

        public bool IsCommand(string chat)
        {
            return chat.StartsWith("/reloadvariablesserver");
        }

        public bool TryDoCommand(NetworkID owner, string chat)
        {
            if (!PermissionsManager.CheckAndWarnPermission(owner, "reloadvariablesserver")) {
                return true;
            }

            General.Settings.VariablesTracker.ReloadVariables();
            return true;
        }
    }
}
