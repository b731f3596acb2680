// Stand-in for the game's player (Pigeon.Movement.Player, PlayerLook) and its seeded random (Pigeon.Math.Random):
// plain replacements so the plug-in's skin-sync hooks and input locks run outside the game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Pigeon.Movement
{
    public class Player : NetworkBehaviour
    {
        // stand-in only: the setter (the game sets it when the local player spawns).
        public static Player LocalPlayer { get; set; }

        public IGear[] Gear;
        public Character Character;
        public ulong UserID;
        public string Name;
        public PlayerLook PlayerLook;

        // stand-in only: the player's equipped skins, what GetEquippedSkinsForSync packs.
        public List<SkinInstance> EquippedSkins = new List<SkinInstance>();

        // stand-in only: a copy of every skin array sent out (SyncSkins and late-join answers), read after the send.
        public readonly List<SkinInstance[]> SentSkins = new List<SkinInstance[]>();

        // stand-in only: how many LockFiring(true) calls are not yet undone.
        public int FiringLocks { get; private set; }

        public void LockFiring(bool locked)
        {
            FiringLocks = locked ? FiringLocks + 1 : System.Math.Max(0, FiringLocks - 1);
        }

        public void SyncSkins() => Send(GetEquippedSkinsForSync());

        [MethodImpl(MethodImplOptions.NoInlining)]
        public NativeArray<SkinInstance> GetEquippedSkinsForSync()
        {
            var skins = new NativeArray<SkinInstance>(EquippedSkins.Count, Allocator.Temp);
            for (int i = 0; i < EquippedSkins.Count; i++) skins[i] = EquippedSkins[i];
            return skins;
        }

        // A late joiner asks for this player's character: the equipped skins are sent again.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FetchCharacter_ServerRpc(ulong clientId) => Send(GetEquippedSkinsForSync());

        private void Send(NativeArray<SkinInstance> skins) => SentSkins.Add(skins.ToArray());
    }

    public class PlayerLook : MonoBehaviour
    {
        public int RotationLocksX;
        public int RotationLocksY;
    }
}

namespace Pigeon.Math
{
    // Small deterministic PRNG (xorshift32 over a hashed seed).
    public struct Random
    {
        private uint state;

        public Random(int seed)
        {
            uint x = unchecked((uint)seed + 0x9E3779B9u);
            x = unchecked((x ^ (x >> 16)) * 0x85EBCA6Bu);
            x = unchecked((x ^ (x >> 13)) * 0xC2B2AE35u);
            x ^= x >> 16;
            state = x == 0 ? 0x6D2B79F5u : x;
        }

        private uint NextUInt()
        {
            if (state == 0) state = 0x6D2B79F5u; // default(Random)
            uint x = state;
            x ^= x << 13;
            x ^= x >> 17;
            x ^= x << 5;
            state = x;
            return x;
        }

        // In [0, 1).
        public float NextFloat() => (NextUInt() >> 8) * (1f / 16777216f);

        // In [0, maxExclusive); 0 when maxExclusive <= 0.
        public int Next(int maxExclusive) =>
            maxExclusive <= 0 ? 0 : (int)(((ulong)NextUInt() * (uint)maxExclusive) >> 32);
    }
}
