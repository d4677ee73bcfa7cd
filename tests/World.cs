using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DynamicStorageMeatRack.Tests
{
    /// <summary>
    /// One world a test run: the example's host boots the game stand-in and loads the plug-in
    /// once, since the mod keeps static state. Everything the game shows is read from the console.
    /// </summary>
    internal static class World
    {
        private static readonly StringWriter Output = new StringWriter();
        internal static readonly string BootLog;

        static World()
        {
            System.Console.SetOut(Output);
            Host.Boot();
            BootLog = Output.ToString();
        }

        /// <summary>Runs typed commands as a player would and returns what they printed.</summary>
        internal static string Run(params string[] lines)
        {
            int mark = Output.GetStringBuilder().Length;
            foreach (string line in lines)
            {
                Host.Run(line);
            }
            return Output.ToString().Substring(mark);
        }

        /// <summary>Places a fresh rack of the test's own and returns its number.</summary>
        internal static int PlaceRack()
        {
            Run("learn RawMeat", "hammer", "select Dynamic Meat Rack", "place " + (Host.Placed.Count * 5) + " 20");
            return Host.Placed.Count;
        }

        internal static GameObject Rack(int number) => Host.Placed[number - 1];

        internal static T Get<T>(int number) where T : Component => Rack(number).GetComponent<T>();

        internal static Inventory Inventory(int number) => Get<Container>(number).GetInventory();

        internal static ZDO Zdo(int number) => Get<ZNetView>(number).GetZDO();

        internal static int Hanging(int number)
        {
            Transform root = Rack(number).transform.Find("DSMR_IronRackVisual/DSMR_HangingMeatVisuals");
            return root ? Enumerable.Range(0, root.childCount).Count(i => root.GetChild(i).name.StartsWith("HangingMeat_")) : 0;
        }

        /// <summary>Runs code outside the command loop and returns what it printed (log lines too).</summary>
        internal static string Capture(Action action)
        {
            int mark = Output.GetStringBuilder().Length;
            action();
            return Output.ToString().Substring(mark);
        }

        /// <summary>A config entry of the plug-in.</summary>
        internal static ConfigEntryBase Entry(string section, string key) => Host.Plugin.Config[section, key];
    }
}
