/*
 * Process-wide mutable flags, all false at startup, shared through a static class.
 */
namespace Elyza2013
{
    public static class GlobalVar
    {
        public static bool EnableELIZA = false;

        public static bool ElizaIsTyping = false;

        public static bool BlockFederation = false;

        public static bool EnableRemoteControl = false;
    }
}
