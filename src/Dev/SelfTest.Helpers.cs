using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BearRiding.Core;
using BearRiding.Gameplay;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace BearRiding.Dev
{
    // In-game checks whose results are collected in a report.
    public partial class SelfTest : MonoBehaviour
    {
        private readonly List<string> _report = new List<string>();

        // Clears the beast's feeding state and feeds it until it is no longer
        // hungry; returns how many meals that took.
        internal static int Fed(BearGear g)
        {
            // Zeroing the last feeding time and the stored meal makes the count start from an
            // unfed beast.
            g.NView.GetZDO().Set(ZDOVars.s_tameLastFeeding, 0L);
            g.NView.GetZDO().Set(Keys.Meal, 0f);
            int n;
            // Stops after ten meals even if the beast is still hungry, so a return of 10 can mean
            // it never stopped being hungry.
            for(n = 0; g.Tameable.IsHungry() && n < 10; n++) g.Tameable.OnConsumedItem(null);
            return n;
        }

        // How steady the ride is. Each sample is compared with where the
        // samples on either side of it put it, so smooth movement counts for
        // nothing and only the jolts are left.
        private void RideJitter(string what, List<RideFrame> f, float size)
        {
            // An empty list counts as 0, so a run where every sample was skipped shows no jolt at
            // all.
            float Rms(List<float> v) => v.Count == 0 ? 0f :
                Mathf.Sqrt(v.Average(x => x * x));
            // Needs at least three frames to compare anything; fewer than ten counts as a failed
            // check.
            if(f.Count < 10)
            {
                Check(false, $"jitter {what}: only {f.Count} frames");
                return;
            }
            var cam = new List<float>(); var camTurn = new List<float>();
            var eye = new List<float>(); var pivot = new List<float>(); var onBear = new List<float>();
            var bearTurn = new List<float>(); var bear = new List<float>();
            for(int i = 1; i + 1 < f.Count; i++)
            {
                float gap0 = f[i].Dt, gap1 = f[i + 1].Dt;
                // A zero gap would leave g undefined, so that sample is skipped.
                if(gap0 <= 0f || gap1 <= 0f) continue;
                // How far sample i lies in time between its neighbours, so uneven frame times
                // don't read as jolts. Gaps of 10 ms and 30 ms give g = 0.25, so i is expected a
                // quarter of the way from i-1 to i+1.
                float g = gap0 / (gap0 + gap1);
                cam.Add((f[i].Cam - Vector3.Lerp(f[i - 1].Cam, f[i + 1].Cam, g)).magnitude * 1000f);
                bear.Add((f[i].Bear - Vector3.Lerp(f[i - 1].Bear, f[i + 1].Bear, g)).magnitude * 1000f);
                eye.Add((f[i].Eye - Vector3.Lerp(f[i - 1].Eye, f[i + 1].Eye, g)).magnitude * 1000f);
                pivot.Add((f[i].Pivot - Vector3.Lerp(f[i - 1].Pivot, f[i + 1].Pivot, g)).magnitude * 1000f);
                // The camera's offset from the bear, which takes away the bear's own motion; the
                // check below is made on this figure.
                onBear.Add((Rel(i) - Vector3.Lerp(Rel(i - 1), Rel(i + 1), g)).magnitude * 1000f);
                bearTurn.Add(Quaternion.Angle(f[i].BearRot,
                    Quaternion.Slerp(f[i - 1].BearRot, f[i + 1].BearRot, g)));
                camTurn.Add(Quaternion.Angle(f[i].CamRot,
                    Quaternion.Slerp(f[i - 1].CamRot, f[i + 1].CamRot, g)));
            }
            // Frames over total time, e.g. 120 frames over 2 s gives 60 fps. The floor of 0.01 s
            // keeps an all-zero run from dividing by zero.
            float rate = f.Count / Mathf.Max(0.01f, f.Sum(x => x.Dt));
            _report.Add($"jitter {what} (size {size:0.00}): {f.Count} frames at {rate:0} fps; " +
                $"camera jolt rms {Rms(cam):0.0} mm, turn {Rms(camTurn):0.00}°; " +
                $"eye {Rms(eye):0.0} mm; pivot {Rms(pivot):0.0} mm; " +
                $"bear {Rms(bear):0.0} mm, turn {Rms(bearTurn):0.00}°; camera seen from the bear {Rms(onBear):0.0} mm");
            // Heights are in metres and are printed as centimetres.
            float lo = f.Min(x => x.Hips), hi = f.Max(x => x.Hips);
            float slo = f.Min(x => x.HipsOnSeat), shi = f.Max(x => x.HipsOnSeat);
            // A local function, so it can be used above the line that declares it.
            Vector3 Rel(int i) => f[i].Cam - f[i].Bear;
            _report.Add($"seat {what}: the rider's hips {slo * 100f:0.0}–{shi * 100f:0.0} cm above the seat (seat frame), " +
                $"{lo * 100f:0.0}–{hi * 100f:0.0} cm in height");
            // They sit in the saddle: their hips stay close above the seat
            // and at much the same height over it throughout.
            Check(shi - slo < 0.06f && shi < 0.15f, $"seat {what}: the rider sits in the saddle " +
                $"({slo * 100f:0.0}–{shi * 100f:0.0} cm above the seat)");
            // Still as the beast moves beneath them: seen from the bear the
            // camera barely jolts, and it turns no more unsteadily than the
            // bear does.
            Check(Rms(onBear) < 1.0f && Rms(camTurn) < Rms(bearTurn) + 0.1f,
                $"jitter {what}: the camera rides still on the bear " +
                $"({Rms(onBear):0.0} mm seen from the bear, turn {Rms(camTurn):0.00}° vs the bear's {Rms(bearTurn):0.00}°; " +
                $"camera {Rms(cam):0.0} mm, bear {Rms(bear):0.0} mm at {rate:0} fps)");
        }

        // Finds a piece of terrain near `from` and well above the water where
        // the ground rises evenly, at 22 to 38 degrees, for twenty metres in
        // one direction and is level behind it.
        private Vector3 SlopeSpot(Vector3 from, out Vector3 up, out float slope)
        {
            var world = WorldGenerator.instance;
            float water = ZoneSystem.instance.m_waterLevel;
            // Searches outward in rings every 8 m, from 20 m to just under 1200 m, each at 48
            // bearings 7.5° apart, so the nearest match wins.
            for(float r = 20f; r < 1200f; r += 8f)
            {
                for(int a = 0; a < 48; a++)
                {
                    float ang = a * Mathf.PI * 2f / 48f;
                    var at = new Vector3(from.x + Mathf.Cos(ang) * r, 0f, from.z + Mathf.Sin(ang) * r);
                    float h0 = world.GetHeight(at.x, at.z);
                    // Skips points less than 2 m above the water.
                    if(h0 < water + 2f) continue;
                    for(int d = 0; d < 8; d++)
                    {
                        Vector3 dir = Quaternion.Euler(0f, d * 45f, 0f) * Vector3.forward;
                        bool ok = true;
                        float h = h0;
                        // Five 4 m steps cover the twenty metres, and each must be steep on its
                        // own. A 2.5 m rise over 4 m is about 32°.
                        for(int s = 1; s <= 5 && ok; s++)
                        {
                            float next = world.GetHeight(at.x + dir.x * 4f * s, at.z + dir.z * 4f * s);
                            float step = Mathf.Atan2(next - h, 4f) * Mathf.Rad2Deg;
                            ok = step > 22f && step < 38f;
                            h = next;
                        }
                        // The point 6 m downhill must lie within 2 m of the start and at least 1 m
                        // above the water.
                        float behind = world.GetHeight(at.x - dir.x * 6f, at.z - dir.z * 6f);
                        ok &= Mathf.Abs(behind - h0) < 2f && behind > water + 1f;
                        if(!ok) continue;
                        up = dir;
                        // The overall slope, from the last step's height. A 12 m rise over 20 m
                        // gives about 31°.
                        slope = Mathf.Atan2(h - h0, 20f) * Mathf.Rad2Deg;
                        _report.Add($"scene: slope {slope:0}° at {at.x:0},{at.z:0} ({r:0} m), uphill {dir}");
                        return new Vector3(at.x, h0, at.z);
                    }
                }
            }
            // When nothing is found, the result is the zero vector with a slope of 0, and callers
            // have to test for that.
            up = Vector3.forward;
            slope = 0f;
            return Vector3.zero;
        }

        // Puts bears to sleep in different ways - a wild sleeping one, a tame
        // one told to sleep and started in its sleeping animation, and a tame
        // one struck and then told to sleep - and reports what the AI and the
        // animator of each say over the following seconds.
        private IEnumerator SleepResearch()
        {
            Player p = Player.m_localPlayer;
            yield return StartCoroutine(Scene(p));
            var wild = Instantiate(ZNetScene.instance.GetPrefab("Bjorn_sleeping"),
                _spot + new Vector3(-8f, 1f, 6f), Quaternion.Euler(0f, 90f, 0f)).GetComponent<Character>();
            var told = TameBear(_spot + new Vector3(0f, 0f, 6f), 90f, false, "Bjorn");
            var struck = TameBear(_spot + new Vector3(8f, 0f, 6f), 90f, false, "Bjorn");
            yield return new WaitForSecondsRealtime(2f);
            told.AI.Sleep();
            told.GetComponentInChildren<Animator>().Play("Sleeping", 0, 0f);
            var hit = new HitData { m_point = struck.transform.position + Vector3.up };
            hit.m_damage.m_damage = 50f;
            struck.Character.Damage(hit);
            // The strike lands before the sleep order. Realtime waits keep running whatever the
            // time scale is.
            yield return new WaitForSecondsRealtime(0.2f);
            struck.AI.Sleep();
            // Four readings, 1.5 s apart.
            for(int t = 0; t < 4; t++)
            {
                yield return new WaitForSecondsRealtime(1.5f);
                foreach(var c in new[] { wild, told.Character, struck.Character })
                {
                    var anim = c.GetComponentInChildren<Animator>();
                    var state = anim.GetCurrentAnimatorStateInfo(0);
                    var clips = anim.GetCurrentAnimatorClipInfo(0);
                    bool asleep = c.GetComponent<MonsterAI>().IsSleeping();
                    bool flag = anim.GetBool("sleeping");
                    int sleepHash = Animator.StringToHash("Sleeping");
                    string clipNames = string.Join(",", clips.Select(q => q.clip.name));
                    _report.Add($"SLEEP t{t} {c.name}: sleeping {asleep} bool {flag} state {state.shortNameHash} " +
                        $"(Sleeping {sleepHash}) norm {state.normalizedTime:0.00} clip {clipNames} layers {anim.layerCount}");
                }
            }
            yield return StartCoroutine(MainShot("s_sleep", Look(_spot + new Vector3(0f, 1f, 6f), 180f, 18f, 3f)));
            Flush();
        }

        // Each hit as it lands: who was struck, by whom, and for how much.
        private static readonly List<(Character victim, Character attacker, float amount)> Hits = new List<(Character, Character, float)>();

        internal static readonly List<string> Triggers = new List<string>();

        // The first of the preferred prefabs that carries a fitting T, or
        // failing that any registered prefab that does.
        private static GameObject FindPrefab<T>(Func<T, bool> fits, params string[] prefer)
            where T : Component
        {
            foreach(var name in prefer)
            {
                var pf = ZNetScene.instance.GetPrefab(name)
                    ?.GetComponent<T>();
                if(pf != null && fits(pf)) return pf.gameObject;
            }
            // If none of the preferred prefabs fit, every registered prefab is scanned; the result
            // is null if nothing fits.
            return ZNetScene.instance.m_prefabs
                .FirstOrDefault(g => g != null && g.GetComponent<T>() is T q
                    && fits(q));
        }

        // The tree's stored health, or -1 when it is gone or not networked.
        private static float TreeHealth(GameObject tree)
        {
            if(tree == null) return -1f;
            var t = tree.GetComponent<TreeBase>();
            var nv = tree.GetComponent<ZNetView>();
            if(nv == null || !nv.IsValid()) return -1f;
            return nv.GetZDO().GetFloat(ZDOVars.s_health, t.m_health);
        }

        // The rock's remaining health over all its hit areas, reloaded from
        // its stored state, or -1 when it is gone or not networked.
        private static float RockHealth(GameObject rock)
        {
            if(rock == null) return -1f;
            var m = rock.GetComponent<MineRock5>();
            if(m == null || m.m_nview == null || !m.m_nview.IsValid())
                return -1f;
            // Reloads from the stored state first, so the sum reflects the health held on the
            // network object.
            m.LoadHealth();
            // Areas below zero count as 0.
            return m.m_hitAreas.Sum(a => Mathf.Max(0f, a.m_health));
        }

        private GameObject Place(GameObject pf, Vector3 at)
        {
            // Puts the object on the ground at that spot.
            at.y = ZoneSystem.instance.GetGroundHeight(at);
            return Instantiate(pf, at, Quaternion.identity);
        }

        // Rides with no input for a while, so the mount comes to rest.
        private IEnumerator StopRide(Player p, float seconds)
        {
            float t0 = Time.time;
            while(Time.time - t0 < seconds)
            {
                Ride(p, Vector3.zero, false, false, false, false);
                // One zero-input ride step per physics step, for the given span of game time.
                yield return new WaitForFixedUpdate();
            }
        }

        // The health a slash of `damage` takes from the creature - with the
        // health put back, so the same beast can be struck again.
        private static float HitFor(Character c, float damage) =>
            HitFor(c.GetComponent<BearGear>(), c, damage);

        private static float HitFor(BearGear g, float damage) => HitFor(g, g.Character, damage);

        private static float HitFor(BearGear g, Character c, float damage)
        {
            float before = c.GetHealth();
            var hit = new HitData { m_point = c.transform.position + Vector3.up };
            hit.m_damage.m_slash = damage;
            // Health is read before the damage is applied, so that `taken` is the difference the
            // hit made.
            c.RPC_Damage(0L, hit);
            float taken = before - c.GetHealth();
            // Restores the health, so the same creature can be struck again.
            c.SetHealth(before);
            return taken;
        }
    }
}
