/*
 * Tests the second suit's alternate outfit: which model a suit-2 wearer gets, the toggle key, and
 * the named network message that shares each player's choice. Helpers start a second
 * NetworkManager as a client, record what it receives on the outfit channel, and build messages by
 * hand from an owner id, a value byte and a version byte. The tests check that the server applies
 * and relays a client's report about itself, and that clients apply the server's messages. They
 * also check the timed resend and that leaving the session or receiving malformed or misdirected
 * messages leaves Plugin.Alternate empty.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using ModelReplacement;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace IxbeNor.Tests
{
    public class OutfitTests
    {
        /// <summary>
        /// Channel name that these helpers register and send on; the teardown test in the plugin
        /// tests uses the same name.
        /// </summary>
        const string Outfit = "local.gfl2.lind/outfit/v1";

        /// <summary>
        /// Returns the model's object name, such as Lind_S001(Clone), the suffix Unity gives
        /// instantiated copies.
        /// </summary>
        static string Worn(PlayerControllerB player)
        {
            ModelReplacementAPI.GetPlayerModelReplacement(player, out BodyReplacementBase body);
            return Scene.Model(body).name;
        }

        /// <summary>
        /// keepServer makes the original server the singleton again, so the plugin keeps running as
        /// host; passing false leaves the new client as singleton.
        /// </summary>
        static NetworkManager Join(bool keepServer = true)
        {
            NetworkManager server = NetworkManager.Singleton, client = new GameObject().AddComponent<NetworkManager>();
            client.StartClient();
            if (keepServer) server.SetSingleton();
            return client;
        }

        /// <summary>
        /// Each entry is (sender, owner, value, version), read in the same order Send writes them.
        /// </summary>
        static List<(ulong, ulong, byte, byte)> Listen(NetworkManager client)
        {
            var got = new List<(ulong, ulong, byte, byte)>();
            client.CustomMessagingManager.RegisterNamedMessageHandler(Outfit, (sender, reader) =>
            {
                reader.ReadValueSafe(out ulong owner);
                reader.ReadValueSafe(out byte value);
                reader.ReadValueSafe(out byte version);
                got.Add((sender, owner, value, version));
            });
            return got;
        }

        /// <summary>
        /// The 10-byte buffer holds exactly one ulong and two bytes. Passing full as false drops
        /// the version byte to produce a short message.
        /// </summary>
        static void Send(NetworkManager from, ulong to, ulong owner, byte value, byte version = 1, bool full = true)
        {
            FastBufferWriter writer = new FastBufferWriter(10, Allocator.Temp);
            writer.WriteValueSafe(owner);
            writer.WriteValueSafe(value);
            if (full) writer.WriteValueSafe(version);
            from.CustomMessagingManager.SendNamedMessage(Outfit, to, writer);
        }

        [Fact]
        public void SecondSuitWearsS001ThenS002PerOwner()
        {
            using (Scene scene = new Scene())
            {
                // Plugin.Alternate is keyed by owner id. Setting entry 0 and rebuilding both
                // players switches only the local player to S002.
                scene.Wear(scene.Local, 2);
                scene.Wear(scene.Remote, 2);
                Assert.Equal("Lind_S001(Clone)", Worn(scene.Local));
                Plugin.Alternate[0] = true;
                ModelReplacementAPI.ResetPlayerModelReplacement(scene.Local);
                ModelReplacementAPI.ResetPlayerModelReplacement(scene.Remote);
                Assert.Equal("Lind_S002(Clone)", Worn(scene.Local));
                Assert.Equal("Lind_S001(Clone)", Worn(scene.Remote));
            }
        }

        [Fact]
        public void ToggleKeyRebuildsAndSends()
        {
            using (Scene scene = new Scene())
            {
                scene.Wear(scene.Local, 2);
                var got = Listen(Join());
                // One F7 press must rebuild the local model as S002 and send value 1 for owner 0.
                // Only the last message is checked because the timed resend can add others.
                Keyboard.current.Press(Key.F7);
                Frames.Run();
                Assert.Equal("Lind_S002(Clone)", Worn(scene.Local));
                Assert.Equal((0UL, 0UL, (byte)1, (byte)1), got[got.Count - 1]);
            }
        }

        [Fact]
        public void ToggleRefusedWhenUnableOrOff()
        {
            using (Scene scene = new Scene())
            {
                PlayerControllerB local = scene.Local;
                scene.Wear(local, 2);
                // Each action in turn makes one condition true: dead, in the terminal, typing
                // chat, key set to None, key rebound to F8, or wearing suit 1 instead of 2.
                // Pressing F7 and None must toggle nothing in any of these states.
                foreach (Action<bool> set in new Action<bool>[] { on => local.isPlayerDead = on, on => local.inTerminalMenu = on,
                    on => local.isTypingChat = on, on => Plugin.OutfitToggleKey.Value = on ? Key.None : Key.F7,
                    on => Plugin.OutfitToggleKey.Value = on ? Key.F8 : Key.F7, on => local.currentSuitID = on ? 1 : 2 })
                {
                    set(true);
                    Frames.Run();
                    Keyboard.current.Press(Key.F7);
                    Keyboard.current.Press(Key.None);
                    Frames.Run();
                    set(false);
                }
                // Empty means no entry was ever written, not even false.
                Assert.Empty(Plugin.Alternate);
            }
        }

        [Fact]
        public void ServerRelaysClientsOwnReport()
        {
            using (Scene scene = new Scene())
            {
                scene.Wear(scene.Remote, 2);
                NetworkManager client = Join();
                var got = Listen(client);
                // Client 1 reports its own outfit to the server. The server must apply S002 to the
                // remote player and relay it, and the reporting client gets exactly one copy from
                // sender 0. No frames run between send and checks, so both happen during the send.
                Send(client, 0, 1, 1);
                Assert.Equal("Lind_S002(Clone)", Worn(scene.Remote));
                Assert.Equal(new[] { (0UL, 1UL, (byte)1, (byte)1) }, got);
            }
        }

        [Fact]
        public void ClientAppliesServersMessage()
        {
            using (Scene scene = new Scene())
            {
                NetworkManager server = NetworkManager.Singleton;
                scene.Wear(scene.Local, 2);
                // With the client left as singleton, the plugin runs as a client. After one frame,
                // the server sends owner 0, value 1 to client 1, which must switch the local
                // player.
                Join(false);
                Frames.Run();
                Send(server, 1, 0, 1);
                Assert.Equal("Lind_S002(Clone)", Worn(scene.Local));
            }
        }

        [Fact]
        public void RebroadcastsEveryThreeSeconds()
        {
            using (Scene scene = new Scene())
            {
                var got = Listen(Join());
                Frames.Run();
                // The first frame after joining sends owner 0's current value, 0.
                Assert.Equal(new[] { (0UL, 0UL, (byte)0, (byte)1) }, got);
                // 2.85 s after the first send, then 3.18 s
                Frames.Run(170);
                Assert.Single(got);
                Frames.Run(20);
                Assert.Equal(2, got.Count);
            }
        }

        [Fact]
        public void LeavingSessionResetsOutfits()
        {
            using (Scene scene = new Scene())
            {
                NetworkManager server = NetworkManager.Singleton;
                scene.Wear(scene.Local, 2);
                Keyboard.current.Press(Key.F7);
                Frames.Run();
                // Shutting the server down clears Alternate by the next frame. After restarting as
                // host, a new client receives value 0 again, so the earlier toggle did not carry
                // over.
                server.Shutdown();
                Frames.Run();
                Assert.Empty(Plugin.Alternate);
                server.StartHost();
                var got = Listen(Join());
                Frames.Run();
                Assert.Equal(new[] { (0UL, 0UL, (byte)0, (byte)1) }, got);
            }
        }

        [Fact]
        public void MalformedOrForeignMessagesIgnored()
        {
            using (Scene scene = new Scene())
            {
                Frames.Run();
                NetworkManager client = Join(), other = Join();
                // Each of these must be ignored in turn: a message without its version byte,
                // version 2, value 2, and client 1 reporting owner 0's outfit.
                Send(client, 0, 1, 1, full: false);
                Send(client, 0, 1, 1, 2);
                Send(client, 0, 1, 2);
                Send(client, 0, 0, 1);
                Assert.Empty(Plugin.Alternate);
                // With the first client as singleton, a message from another client rather than
                // the server must also be ignored.
                client.SetSingleton();
                Frames.Run();
                Send(other, 1, 0, 1);
                Assert.Empty(Plugin.Alternate);
            }
        }
    }
}
