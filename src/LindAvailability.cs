using GameNetcodeStuff;
using HarmonyLib;

namespace IxbeNor
{
    public static class LindAvailability
    {
        public static void Install(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(UnlockableSuit), "SwitchSuitToThis"),
                new HarmonyMethod(typeof(LindAvailability), "BeforeSwitch"));
        }
        /// <summary>
        /// Harmony prefix: returning false skips the suit change while the model that suit would
        /// load for that player is not in Plugin.Models. Other suits pass.
        /// </summary>
        private static bool BeforeSwitch(UnlockableSuit __instance, PlayerControllerB __0)
        {
            // The game falls back to the local player when no player is given.
            PlayerControllerB player = __0 != null ? __0 : StartOfRound.Instance.localPlayerController;
            string suit = StartOfRound.Instance.unlockablesList.unlockables[__instance.suitID].unlockableName;
            if (suit == "Lind")
            {
                return Plugin.Models.ContainsKey("Lind_Default");
            }
            if (suit == "Lind - The Sun Never Rises")
            {
                // The same choice as LindSecond.AssetName: S002 once the wearer has switched.
                bool alternate;
                bool second = player != null && Plugin.Alternate.TryGetValue(player.OwnerClientId, out alternate) && alternate;
                return Plugin.Models.ContainsKey(second ? "Lind_S002" : "Lind_S001");
            }
            return true;
        }
    }
}
