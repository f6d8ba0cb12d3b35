/*
 * Hooks a model-replacement library with Harmony. ConvertModelToViewModel is replaced for models
 * whose name starts with "Lind_", and BodyReplacementBase.Awake gains a postfix that prepares the
 * shadow model of LindBody instances. Install throws if the helper type or method cannot be found.
 */
using System;
using System.Reflection;
using UnityEngine;
using HarmonyLib;
using ModelReplacement;

namespace IxbeNor {
    public static class LindFirstPersonPatch {
        public static void Install(Harmony harmony) {
            Type helper = typeof(BodyReplacementBase).Assembly.GetType("ModelReplacement.Scripts.MeshHelper", true);
            MethodInfo convert = AccessTools.Method(helper, "ConvertModelToViewModel", new[] { typeof(GameObject) });
            if (convert == null) throw new MissingMethodException(helper.FullName, "ConvertModelToViewModel");
            // A prefix; when BeforeConvert returns false, Harmony skips the original method and
            // returns __result instead.
            harmony.Patch(convert, new HarmonyMethod(typeof(LindFirstPersonPatch), "BeforeConvert"));
            harmony.Patch(AccessTools.Method(typeof(BodyReplacementBase), "Awake"), postfix: new HarmonyMethod(typeof(LindFirstPersonPatch), "AfterBodyCreated"));
        }
        private static bool BeforeConvert(GameObject __0, ref GameObject __result) {
            // __0 binds the first argument by position; other models fall through to the original
            // conversion.
            if (!__0 || !__0.name.StartsWith("Lind_", StringComparison.Ordinal)) return true;
            __result = LindFirstPersonMesh.Convert(__0);
            return false;
        }
        private static void AfterBodyCreated(BodyReplacementBase __instance) {
            if (!(__instance is LindBody)) return;
            // Reads the two model fields by name; the shadow copy has its simulation components
            // removed and gets a LindShadowPose that follows the main model.
            FieldInfo modelField = AccessTools.Field(typeof(BodyReplacementBase), "replacementModel");
            FieldInfo shadowField = AccessTools.Field(typeof(BodyReplacementBase), "replacementModelShadow");
            GameObject model = modelField.GetValue(__instance) as GameObject;
            GameObject shadow = shadowField.GetValue(__instance) as GameObject;
            if (!model || !shadow) return;
            LindFirstPersonMesh.StripSimulation(shadow);
            LindShadowPose pose = shadow.AddComponent<LindShadowPose>();
            pose.Initialize(model);
        }
    }
}
