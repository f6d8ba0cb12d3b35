using System;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using IxbeNor.Example;
using ModelReplacement;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace IxbeNor.Tests
{
    /// <summary>The example's scene with the plug-in loaded, its log captured; disposing tears all of it down.</summary>
    public sealed class Scene : IDisposable
    {
        public readonly StartOfRound Round;
        public readonly Plugin Plugin;
        public readonly string Root = Path.Combine(Path.GetTempPath(), "IxbeNor.Tests", Guid.NewGuid().ToString("N"));
        readonly StringWriter log = new StringWriter();
        readonly TextWriter console = Console.Out;

        public Scene(bool load = true)
        {
            Frames.Reset();
            Console.SetOut(log);
            Round = Host.BuildScene();
            if (load) Plugin = Host.LoadPlugin(Root);
        }

        public string Log => log.ToString();
        public PlayerControllerB Local => Round.allPlayerScripts[0];
        public PlayerControllerB Remote => Round.allPlayerScripts[1];

        /// <summary>Puts the player in the suit and runs frames until the body is on; returns the body.</summary>
        public BodyReplacementBase Wear(PlayerControllerB player, int suit)
        {
            player.currentSuitID = suit;
            Assert(Host.RunUntilWorn(player), "no body for suit " + suit);
            ModelReplacementAPI.GetPlayerModelReplacement(player, out BodyReplacementBase body);
            return body;
        }

        /// <summary>The visible model, shadow or view model of a body.</summary>
        public static GameObject Model(BodyReplacementBase body, string field = "replacementModel") => Traverse.Create(body).Field(field).GetValue<GameObject>();

        public static T On<T>(BodyReplacementBase body) where T : Component => Model(body).GetComponent<T>();

        static void Assert(bool condition, string message) { if (!condition) throw new Xunit.Sdk.XunitException(message); }

        public void Dispose()
        {
            Frames.Reset();
            new Harmony("local.gfl2.lind").UnpatchAll("local.gfl2.lind");
            Console.SetOut(console);
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
        }
    }
}
