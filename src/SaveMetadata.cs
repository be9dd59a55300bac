/*
 * Plain serializable records describing a save: seed, location, timers, radiation-line state,
 * multiplayer identifiers and the loaded mods. SerialVec3 stores a Unity Vector3 as three public
 * float fields so a position can be written out and rebuilt.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

namespace QoL_Unknown
{
    [Serializable]
    public class SaveMetadata
    {
        public string SeedInput;
        public int SeedValue;
        public int SeedFormatVersion;
        public string LocationName;
        public string Timestamp;
        public int BiomeIndex;
        public SerialVec3 PlayerPosition;
        public bool UseVanillaLayerSpawn;
        public float RadLinePosY;
        public bool RadLineActive;
        /// <summary>
        /// Nullable, so a save can record that no remaining time exists, whereas the other numeric
        /// fields fall back to zero.
        /// </summary>
        public float? RadLineRemainingSeconds;
        public float IGTSeconds;
        public float RTASeconds;
        public bool LoadedFromMenu;
        public bool SavedDuringMultiplayer;
        public string SaveKind;
        public string MultiplayerBundleName;
        public string MultiplayerSaveId;
        public string MultiplayerVersion;
        public string MultiplayerGameVersion;
        public string LanrorexSaveId;
        public string LanrorexMpVersion;
        public string LanrorexGameVersion;
        public string LocalPersistentPlayerId;
        /// <summary>
        /// One entry per mod, holding its Guid and Name.
        /// </summary>
        public List<SerialMod> Mods;
    }

    [Serializable]
    public class SerialMod
    {
        public string Guid;
        public string Name;
    }

    [Serializable]
    public struct SerialVec3
    {
        public float x;
        public float y;
        public float z;

        /// <summary>
        /// Copies each component, so new SerialVec3(v).ToVector3() gives back the same x, y and z
        /// as v.
        /// </summary>
        public SerialVec3(Vector3 v)
        {
            x = v.x;
            y = v.y;
            z = v.z;
        }

        public Vector3 ToVector3()
        {
            return new Vector3(x, y, z);
        }
    }
}
