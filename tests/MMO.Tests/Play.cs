/*
 * Test helpers: each test starts the game through the host (scene "Demo", engine loop, a fresh
 * save folder) and plays it with the host's input commands, as a player would.
 */
using System;
using System.IO;
using MMO;
using MMO.Host;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MMO.Tests
{
    static class Play
    {
        /// <summary>A new, empty save folder.</summary>
        public static string NewData()
        {
            string dir = Path.Combine(Path.GetTempPath(), "mmo-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Starts the game on a save folder and returns it.</summary>
        public static string Start(string data = null)
        {
            data ??= NewData();
            Game.Start(data);
            Seconds(0.5f);
            return data;
        }

        /// <summary>Runs host commands, one a line; returns what they printed.</summary>
        public static string Do(params string[] lines)
        {
            var o = new System.Text.StringBuilder();
            foreach (var l in lines) o.Append(Game.Run(l));
            return o.ToString();
        }

        /// <summary>Starts a new game and creates a character of the class named by its button label.</summary>
        public static PlayerController NewHero(string classButton = "Warrior", string name = "Aras")
        {
            Start();
            Do("click " + classButton, "type " + name, "click Enter Realm", "wait 1");
            Assert.True(GameManager.Instance.Playing, "the character should be in play");
            return PlayerController.Instance;
        }

        public static void Seconds(float s) => Game.Frames(Mathf.RoundToInt(s * 60f));

        /// <summary>
        /// Plays on until the condition holds, checked every half second of game time; frames are
        /// paced a little so web replies can arrive. False when wallSeconds pass first.
        /// </summary>
        public static bool Until(Func<bool> done, float wallSeconds = 30f)
        {
            var end = DateTime.UtcNow.AddSeconds(wallSeconds);
            while (!done())
            {
                if (DateTime.UtcNow > end) return false;
                for (int i = 0; i < 30; i++) { Game.Frames(1); System.Threading.Thread.Sleep(1); }
            }
            return true;
        }

        /// <summary>Moves the player to a point, as a teleport would (the controller keeps it on the ground).</summary>
        public static void Teleport(Vector3 p)
        {
            var pc = PlayerController.Instance;
            var cc = pc.GetComponent<CharacterController>();
            cc.enabled = false;
            pc.transform.position = p;
            cc.enabled = true;
            Game.Frames(1);
        }

        public static string Screen() => Game.Screen();
    }
}
