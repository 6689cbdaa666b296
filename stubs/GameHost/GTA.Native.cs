// Stand-in for ScriptHookVDotNet v3's GTA.Native: the three natives that src/scripts calls, done on the stand-in world.
namespace GTA.Native
{
    public enum Hash
    {
        GET_HASH_KEY,
        SET_WAYPOINT_OFF,
        PLAY_SOUND_FRONTEND,
    }

    public static class Function
    {
        /// <summary>
        /// Any hash other than these three does nothing here and gives default(T), while
        /// ScriptHookVDotNet calls the game's native.
        /// </summary>
        public static void Call(Hash hash, params object[] arguments)
        {
            Call<object>(hash, arguments);
        }

        public static T Call<T>(Hash hash, params object[] arguments)
        {
            switch (hash)
            {
                case Hash.GET_HASH_KEY:
                    return (T)(object)Model.GetHashKey((string)arguments[0]);
                case Hash.SET_WAYPOINT_OFF:
                    Game.IsWaypointActive = false;
                    break;
                case Hash.PLAY_SOUND_FRONTEND:
                    Game.LastSoundPlayed = (string)arguments[1];
                    break;
            }
            return default(T);
        }
    }
}
