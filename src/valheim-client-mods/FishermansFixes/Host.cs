using System;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace FishermansFixes
{
    internal sealed class Settings
    {
        internal const string DefaultRodRecipe = "Wood[20],Resin[5]";
        internal const int MaxPacket = 256 * 1024;
        internal readonly bool Bait, Lower, Lock, Rods, Craft, Treasure;
        internal readonly string RodRecipe, Yaml;
        internal readonly BaitCatalog Catalog;

        internal Settings(bool bait, bool lower, bool levelLock, bool rods, bool craft, string rodRecipe, bool treasure, string yaml = "")
        {
            if (rodRecipe == null || rodRecipe.Length > 16000) throw new FormatException("Fishingrod Recipe is too long or missing.");
            if (rods && craft) Materials.Parse(rodRecipe);
            Bait = bait; Lower = lower; Lock = levelLock; Rods = rods; Craft = craft;
            RodRecipe = rodRecipe; Treasure = treasure; Yaml = bait ? yaml ?? "" : "";
            Catalog = bait && Yaml.Length != 0 ? BaitCatalog.Parse(Yaml) : BaitCatalog.Empty;
        }

        internal Settings WithYaml(string yaml) { return new Settings(Bait, Lower, Lock, Rods, Craft, RodRecipe, Treasure, yaml); }

        internal bool Same(Settings s)
        {
            return s != null && Bait == s.Bait && Lower == s.Lower && Lock == s.Lock && Rods == s.Rods && Craft == s.Craft && RodRecipe == s.RodRecipe && Treasure == s.Treasure && Yaml == s.Yaml;
        }

        internal bool SamePacket(Settings s)
        {
            return s != null && Bait == s.Bait && (!Bait || (Lower == s.Lower && Lock == s.Lock && Yaml == s.Yaml)) && Rods == s.Rods && (!Rods || (Craft == s.Craft && (!Craft || RodRecipe == s.RodRecipe))) && Treasure == s.Treasure;
        }

        internal void Write(ZPackage p)
        {
            p.Write(Bait); if (Bait) { p.Write(Lower); p.Write(Lock); p.Write(Yaml); }
            p.Write(Rods); if (Rods) { p.Write(Craft); if (Craft) p.Write(RodRecipe); }
            p.Write(Treasure);
        }

        internal static Settings Read(ZPackage p)
        {
            bool bait = p.ReadBool(), lower = true, levelLock = false, rods, craft = true, trt;
            string yaml = "", rodRecipe = DefaultRodRecipe;
            if (bait) { lower = p.ReadBool(); levelLock = p.ReadBool(); yaml = p.ReadString(); }
            rods = p.ReadBool();
            if (rods) { craft = p.ReadBool(); if (craft) rodRecipe = p.ReadString(); }
            trt = p.ReadBool();
            return new Settings(bait, lower, levelLock, rods, craft, rodRecipe, trt, yaml);
        }
    }
}
