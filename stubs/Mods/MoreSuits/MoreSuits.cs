// Stand-in for More Suits (x753.More_Suits): when a lobby is joined it loads every suit picture at
// once, all in that one frame.
using System.Collections.Generic;
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace MoreSuits
{
    [BepInPlugin("x753.More_Suits", "More Suits", "1.4.3")]
    public class MoreSuitsMod : BaseUnityPlugin
    {
        public static bool SuitsAdded;
        // The suits' pictures by file name.
        public static readonly Dictionary<string, Texture2D> Pictures = new Dictionary<string, Texture2D>();

        void Awake()
        {
            new Harmony("x753.More_Suits").Patch(AccessTools.Method(typeof(StartOfRound), "Start"), postfix: new HarmonyMethod(typeof(MoreSuitsMod), nameof(AddSuits)));
        }

        // Every .png in each moresuits folder under the plugins folder and in its advanced folder.
        static void AddSuits()
        {
            if (SuitsAdded) return;
            foreach (string dir in Directory.GetDirectories(Paths.PluginPath, "moresuits", SearchOption.AllDirectories))
                foreach (string folder in new[] { dir, Path.Combine(dir, "advanced") })
                    if (Directory.Exists(folder))
                        foreach (string file in Directory.GetFiles(folder, "*.png"))
                        {
                            var tex = new Texture2D(2, 2);
                            tex.LoadImage(File.ReadAllBytes(file));
                            tex.Apply(true, true);
                            Pictures[Path.GetFileNameWithoutExtension(file)] = tex;
                        }
            SuitsAdded = true;
        }
    }
}
