/*
 * Holds one purchasable drone's name, description, asset key, base cost and master object; the
 * constructor sets only the three strings.
 */
using System;
using Rewired;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace EntertainmentPack
{
    /// <summary>A purchasable drone product.</summary>
    internal sealed class DroneProduct
    {
        internal string Name, Description, Asset;
        internal int BaseCost;
        internal GameObject Master;
        internal DroneProduct(string name, string description, string asset)
        {
            Name = name; Description = description; Asset = asset;
        }
    }
}
