using System;
using System.IO;
using System.Linq;
using MMO;
using MMO.Host;
using UnityEngine;
using Xunit;

namespace MMO.Tests
{
    public class ProbeTests
    {
        static void Log(string s) => File.AppendAllText("/tmp/testsa/probe.txt", s + "\n");
        [Fact]
        public void Probe()
        {
            if (Fresh.Redirect()) return;
            var pc = Play.NewHero("Warrior");
            Log("start " + pc.transform.position + " ms " + pc.Stats.MoveSpeed + " mana " + pc.Skills.mana + "/" + pc.Stats.MaxMana);
            Play.Teleport(new Vector3(22, 0, 12));
            foreach (var e in EnemyController.All) Log(e.name + " " + e.transform.position + " " + e.Health.current + " " + e.def.id);
            for (int i = 0; i < 10; i++)
            {
                Play.Do("key mouse 1");
                Log("t" + i + " pc " + pc.transform.position + " hp " + pc.Health.current + " xp " + pc.Stats.xp + " : " + string.Join(",", EnemyController.All.Where(e => (e.transform.position - pc.transform.position).magnitude < 15).Select(e => e.Health.current + "@" + e.transform.position)));
            }
            Log(Play.Screen());
        }
    }
}
