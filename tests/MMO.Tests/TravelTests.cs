using System.IO;
using System.Linq;
using MMO;
using MMO.Host;
using UnityEngine;
using Xunit;

namespace MMO.Tests
{
    public class TravelTests
    {
        static void Log(string s) => File.AppendAllText("/tmp/tsb/explore.txt", s + "\n");

        [Fact]
        public void Explore()
        {
            if (Fresh.Redirect()) return;
            var pc = Play.NewHero("Warrior");
            Play.Teleport(new Vector3(0, 0, 8.5f));
            Log(Play.Do("key f", "wait 0.3", "screen", "click Worn_Chest", "screen", "key escape", "wait 0.3"));
            Play.Teleport(new Vector3(-10, 0, 10.5f));
            Log(Play.Do("key f", "wait 0.3", "screen", "click Bag_0", "screen", "key escape", "wait 0.3"));
            Play.Teleport(new Vector3(-6, 0, -11.5f));
            Log(Play.Do("key f", "wait 0.3", "screen", "key escape", "wait 0.3"));
            Play.Teleport(new Vector3(6, 0, -11.5f));
            Log(Play.Do("key f", "wait 0.3", "screen", "key escape", "wait 0.3"));
            Play.Teleport(new Vector3(3, 0, -4.5f));
            Log(Play.Do("key f", "wait 0.3", "screen", "key escape", "wait 0.3"));
        }
    }
}
