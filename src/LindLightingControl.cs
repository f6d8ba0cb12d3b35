using HarmonyLib;
using UnityEngine;

namespace IxbeNor
{
    public static class LindLightingControl
    {
        public static void Install(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(StartOfRound), "Update"),
                postfix: new HarmonyMethod(typeof(LindLightingControl), "AfterUpdate"));
        }
        /// <summary>
        /// Harmony postfix: publishes the toon light as shader globals. _LindLightDirection points
        /// toward the light. With no enabled directional light (indoors) a neutral overhead light
        /// is used.
        /// </summary>
        private static void AfterUpdate()
        {
            Light sun = null;
            foreach (Light light in Object.FindObjectsOfType<Light>())
            {
                if (light.enabled && light.type == LightType.Directional && (sun == null || light.intensity > sun.intensity))
                {
                    sun = light;
                }
            }
            Vector3 direction = sun != null ? -sun.transform.forward : Vector3.up;
            Color color = sun != null ? sun.color * sun.intensity : Color.white;
            Shader.SetGlobalVector("_LindLightDirection", new Vector4(direction.x, direction.y, direction.z, 0f));
            Shader.SetGlobalColor("_LindLightColor", color);
        }
    }
}
