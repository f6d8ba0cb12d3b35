using HarmonyLib;

namespace IxbeNor
{
    public static class MaskedAppearanceCompatibility
    {
        public static void Install(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(MaskedPlayerEnemy), "SetSuit"),
                new HarmonyMethod(typeof(MaskedAppearanceCompatibility), "BeforeSetSuit"));
        }
        /// <summary>
        /// Harmony prefix: a masked enemy has no live player for the Lind scripts to read, so a
        /// copied Lind suit becomes the default suit (id 0).
        /// </summary>
        private static void BeforeSetSuit(ref int __0)
        {
            string suit = StartOfRound.Instance.unlockablesList.unlockables[__0].unlockableName;
            if (suit == "Lind" || suit == "Lind - The Sun Never Rises")
            {
                __0 = 0;
            }
        }
    }
}
