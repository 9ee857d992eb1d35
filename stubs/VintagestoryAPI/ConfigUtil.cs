// Stand-in for the game's Vintagestory.API.Config and Vintagestory.API.Util (the game is not on
// this machine): only the members the mod calls.
using System;

namespace Vintagestory.API.Config
{
    public static class GlobalConstants
    {
        public const int CurrentChatGroup = -1;
    }
}

namespace Vintagestory.API.Util
{
    public static class StringUtil
    {
        public static bool StartsWithFast(this string value, string reference)
            => value.StartsWith(reference, StringComparison.Ordinal);
    }
}
