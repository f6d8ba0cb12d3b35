// The start: builds the stand-in scene, loads the plug-in, puts the local player in the second suit and
// presses the outfit key, then shows which model each player wears.
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace IxbeNor.Example
{
    public static class Program
    {
        public static int Main()
        {
            StartOfRound round = Host.BuildScene();
            Host.LoadPlugin(Path.Combine(Path.GetTempPath(), "IxbeNor.Example"));
            round.localPlayerController.currentSuitID = 2;
            round.allPlayerScripts[1].currentSuitID = 1;
            if (!Host.RunUntilWorn(round.localPlayerController) || !Host.RunUntilWorn(round.allPlayerScripts[1], 2))
            {
                Console.WriteLine("The suits were not registered.");
                return 1;
            }
            Show();
            Keyboard.current.Press(Key.F7);
            Frames.Run(2);
            Show();
            return 0;
        }

        private static void Show()
        {
            foreach (LindFace face in UnityEngine.Object.FindObjectsOfType<LindFace>().OrderBy(f => f.Player.name))
            {
                Console.WriteLine(face.Player.name + " wears " + face.name.Replace("(Clone)", ""));
            }
        }
    }
}
