using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Footprints
{
    /// <summary>
    /// The tracked monsters (each with its own switch): each is followed and a print put where it has walked a stride since the
    /// last print, alternating feet. Eyeless Dog (paw), Forest Giant (big bare tread), Baboon Hawk (three-toed claw), and the
    /// Masked (an ordinary crew boot print, like the players'). Positions are remembered per monster and forgotten when one dies or is disabled;
    /// destroyed ones are pruned every few seconds. A position jump much bigger than the stride (a warp, a ship auto-brake) would make a print in
    /// the wrong place, so it makes none.
    /// </summary>
    public static class Monsters
    {
        /// <summary>
        /// The order is part of the owner ids (OwnerBase + ordinal: Dog 100, Giant 101, Hawk 102,
        /// Masked 103). Add new types at the end so existing ids stay the same.
        /// </summary>
        public enum Type { Dog, Giant, Hawk, Masked }

        /// <summary>Owner id of a monster's prints: OwnerBase + the number of its type</summary>
        public const int OwnerBase = 100;

        /// <summary>Remembers a Masked seen starting, so it is followed even when it is not in the spawned list</summary>
        public static void AddMasked(EnemyAI e)
        {
            if (e != null && !_masked.Contains(e)) _masked.Add(e);
        }

        public static PrintShape ShapeOf(Type t)
        {
            switch (t)
            {
                case Type.Hawk: return PrintShape.Claw;
                case Type.Giant: return PrintShape.Giant;
                case Type.Dog: return PrintShape.Paw;
                default: return PrintShape.Boot;
            }
        }

        public static float StrideOf(Type t)
        {
            switch (t)
            {
                case Type.Hawk: return 0.9f;
                case Type.Giant: return 3.4f;          // one giant tread a couple of metres ahead of the next
                case Type.Dog: return 1.6f;             // gallop strides
                default: return Plugin.Stride.Value;    // the Masked walks like everyone
            }
        }

        /// <summary>
        /// Has false means the next visit only records Last. Left flips once per print. Blood
        /// counts the bloody prints still to come.
        /// </summary>
        private sealed class Walker { public bool Has; public bool Left; public Vector3 Last; public int Blood; public Type Type; }

        private static readonly Dictionary<EnemyAI, Walker> _w = new Dictionary<EnemyAI, Walker>();
        private static readonly List<EnemyAI> _gone = new List<EnemyAI>();
        private static readonly List<EnemyAI> _masked = new List<EnemyAI>();      // Masked seen by the Harmony start hook
        private static float _nextPrune;

        private static bool Tracked(EnemyAI e, out Type t)
        {
            // This is only a default so the out value is set on the untracked path; callers use
            // the result only when true.
            t = Type.Dog;
            if (e is MouthDogAI) { t = Type.Dog; return Plugin.TrackDogs.Value; }
            if (e is ForestGiantAI) { t = Type.Giant; return Plugin.TrackGiants.Value; }
            if (e is BaboonBirdAI) { t = Type.Hawk; return Plugin.TrackHawks.Value; }
            if (e is MaskedPlayerEnemy) { t = Type.Masked; return Plugin.TrackMasked.Value; }
            return false;
        }

        /// <summary>Bloody steps a monster has left. 0 if it is not tracked</summary>
        public static int BloodLeft(EnemyAI e)
        {
            Walker w;
            return e != null && _w.TryGetValue(e, out w) ? w.Blood : 0;
        }

        /// <summary>Called once per frame from the Runner</summary>
        public static void Update()
        {
            StartOfRound round = StartOfRound.Instance;
            RoundManager rm = RoundManager.Instance;
            // Outside a landed round, every remembered position is forgotten, so the first
            // position on the next moon is never measured against one from the last.
            if (round == null || rm == null || round.inShipPhase || rm.SpawnedEnemies == null) { if (_w.Count > 0) _w.Clear(); return; }

            List<EnemyAI> enemies = rm.SpawnedEnemies;
            for (int i = 0; i < enemies.Count; i++) Visit(enemies[i]);
            _masked.RemoveAll(m => m == null);
            // Masked that are already in SpawnedEnemies are skipped, so none is visited twice in
            // one frame.
            for (int i = 0; i < _masked.Count; i++) if (!enemies.Contains(_masked[i])) Visit(_masked[i]);

            if (Time.time > _nextPrune)
            {
                _nextPrune = Time.time + 5f;
                _gone.Clear();
                // Unity's == null is true for destroyed objects. They are collected first because
                // a Dictionary can't be changed while its keys are enumerated.
                foreach (EnemyAI e in _w.Keys) if (e == null) _gone.Add(e);
                foreach (EnemyAI e in _gone) _w.Remove(e);
            }
        }

        private static void Visit(EnemyAI e)
        {
            Type type;
            if (e == null || !Tracked(e, out type)) return;

            Walker w;
            if (!_w.TryGetValue(e, out w)) { w = new Walker { Type = type }; _w[e] = w; }

            if (e.isEnemyDead || !e.gameObject.activeInHierarchy) { w.Has = false; w.Blood = 0; return; }      // they snap to their next live position on return

            Vector3 pos = e.transform.position;
            if (!w.Has) { w.Has = true; w.Last = pos; return; }

            Vector3 delta = pos - w.Last; delta.y = 0f;
            float dist = delta.magnitude;
            float stride = StrideOf(type);
            // Last stays put below the stride, so small per-frame moves add up. For example, a Dog
            // moving 0.5 m per frame prints on the fourth frame, at 2.0 m.
            if (dist < stride) return;

            Vector3 from = w.Last;
            w.Last = pos;
            // Last is already moved, so the next stride is measured from the new spot. For a Giant
            // this skips moves over 13.6 m.
            if (dist > stride * 4f) return;            // a jump (warp, brake); the next stride catches up
            w.Left = !w.Left;
            // dist is at least the stride here, so the division gives a flat unit heading.
            Step(e, w, from, pos, delta / dist);
        }

        private static void Step(EnemyAI e, Walker w, Vector3 from, Vector3 pos, Vector3 heading)
        {
            StartOfRound round = StartOfRound.Instance;
            RaycastHit hit;
            // The ray runs from 0.6 m above the feet to 0.6 m below them.
            if (!Physics.Raycast(pos + Vector3.up * 0.6f, Vector3.down, out hit, 1.2f, round.walkableSurfacesMask, QueryTriggerInteraction.Ignore)) return;
            // The hit is at most 1.2 m away; this keeps only ground no more than 0.25 m below the
            // feet.
            if (hit.distance > 0.85f) return;          // falling / over a drop: the tread missed the ground

            int owner = OwnerBase + (int)w.Type;
            PrintShape shape = ShapeOf(w.Type);
            bool ship = e.isInsidePlayerShip;
            Transform ride = ship ? round.elevatorTransform : null;

            // This refills rather than adds, so walking through blood again resets the count to
            // BloodSteps.
            if (Plugin.BloodSteps.Value > 0 && Blood.Near(from, pos)) w.Blood = Plugin.BloodSteps.Value;   // stepped in blood: bloody from here on, even on clean ground
            if (w.Blood > 0)
            {
                Tracker.Bloody(ref w.Blood, hit, heading, w.Left, owner, shape, ride);
            }
            else if (ship)
            {
                Tracker.OnShipSnow(hit, heading, w.Left, owner, shape);                  // inside the ship
            }
            else
            {
                Tracker.OnSurface(hit, heading, w.Left, owner, shape, e.isOutside, e.isOutside);
            }
        }
    }
}
