/*
 * Builds the bear's tack from its rest-pose body, in two forms: a look fitted to a live bear's
 * rig, and a standalone held item. Compose decides which pieces a tack kind gets and fills a Build
 * with rigid meshes keyed by bone and material, plus "shells", which are garments cut from the
 * body's own skin. Most placement goes through Surf, which casts rays onto cross-sections of the
 * rest body. Bake turns a Build into meshes once per rest body, kind and quality and keeps the
 * result in Looks. BuildOnBear hangs those meshes on bone frames and skinned renderers. BuildItem
 * composes fresh each time, skips girths, and leaves shells in rest space without skin weights.
 */
using System;
using System.Collections.Generic;
using BearRiding.Core;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace BearRiding.Visual
{
    /// <summary>The saddle cloth, breastplate and panniers, modelled in the bear's own body.</summary>
    internal static class TackModel
    {
        /// <summary>
        /// Rest-space z stations: the seat runs from SeatBack to SeatFront, SeatZ is where the side
        /// flaps and stirrups hang, and BagZ is the line of the panniers and their band.
        /// </summary>
        private const float SeatBack = -0.88f;
        private const float SeatFront = -0.06f;
        private const float SeatZ = -0.45f;
        private const float BagZ = -1.42f;
        /// <summary>
        /// Default depth, below the body's top line, of the axis Surf casts towards; MakeShell also
        /// measures its v texture coordinate round a line this far down.
        /// </summary>
        const float Axis = .62f;
        /// <summary>
        /// Fixed low height that Girth averages with the top line to find its ring centre.
        /// </summary>
        private const float Belly = 1f;
        private const string SeatBone = "Spine_02";
        private const string BagBone = "Hip";
        private const string NeckBone = "Neck";
        private const string HeadBone = "Head";

        /// <summary>
        /// A vertex whose dominant bone is in this list counts as leg for IsLeg. Tail is listed
        /// too, so Coat has to let tail vertices back in explicitly.
        /// </summary>
        private static readonly string[] LegBones = { "Front_UpperLeg.L", "Front_UpperLeg.R", "Front_LowerLeg.L", "Front_LowerLeg.R", "Front_Foot.L", "Front_Foot.R", "Front_Toe.L", "Front_Toe.R", "Back_UpperLeg.L", "Back_UpperLeg.R", "Back_LowerLeg.L", "Back_LowerLeg.R", "Back_Foot.L", "Back_Foot.R", "Back_Toe.L", "Back_Toe.R", "Tail" };
        /// <summary>
        /// Candidates for NearestSpine. Because its comparison is strict, a tie goes to the bone
        /// listed first.
        /// </summary>
        private static readonly string[] SpineBones = { "Neck", "Chest", "Spine_02", "Spine_01", "Hip" };
        /// <summary>
        /// Baked meshes keyed by rest body, kind and quality. Entries are only ever added, so every
        /// bear built with the same key shares the same Mesh objects.
        /// </summary>
        private static readonly Dictionary<(RestBody, TackKind, int), Baked> Looks = new Dictionary<(RestBody, TackKind, int), Baked>();

        /// <summary>
        /// Returns the cached bake if there is one. Otherwise it composes the design, bakes each
        /// bone's PartSet into meshes named by kind and bone, and builds each shell as a skinned
        /// mesh whose submesh 0 uses Mat and submesh 1 uses Hem.
        /// </summary>
        private static Baked Bake(RestBody rest, TackKind kind, int quality)
        {
            if (Looks.TryGetValue((rest, kind, quality), out Baked baked)) return baked;

            var b = Compose(rest, kind, quality);
            baked = new Baked();
            foreach (var kv in b.Rigid)
                foreach (var (mesh, mat) in kv.Value.Bake("BearRiding_" + kind + "_" + kv.Key))
                    baked.Rigid.Add((kv.Key, mesh, mat));
            foreach (var sh in b.Shells)
            {
                var mesh = MakeShell(rest, sh, true);
                // MakeShell returns null when Include keeps no whole triangle, and that shell is
                // then left out.
                if (mesh != null) baked.Shells.Add((sh.Name, mesh, new[] { sh.Mat, sh.Hem }));
            }
            Looks[(rest, kind, quality)] = baked;
            return baked;
        }

        /// <summary>Dresses an actual bear from the rest pose its mesh is standing in.</summary>
        public static GameObject BuildOnBear(BodyRig rig, TackKind kind, int quality)
        {
            // A null or invalid rig, or TackKind.None, yields null rather than an empty object, so
            // callers must check the result.
            if (rig == null || !rig.Valid || kind == TackKind.None) return null;

            // The meshes come from the shared cache and are shared with other bears, so nothing
            // below may edit them per bear.
            var baked = Bake(rig.Rest, kind, quality);
            var look = new GameObject("BearRiding_Look");
            look.transform.SetParent(rig.Root, false);
            var parts = look.AddComponent<LookParts>();
            // Every part takes the body's layer so it is rendered and culled with the bear.
            var layer = rig.Body.gameObject.layer;

            foreach (var (bone, mesh, mat) in baked.Rigid)
            {
                // Each rigid mesh goes under the transform rig.Frame returns for its bone, so it
                // follows that bone rigidly instead of being skinned.
                var r = MeshKit.Part(rig.Frame(bone, "BearRiding_" + bone), "BearRiding_Part", mesh, mat, true);
                r.gameObject.layer = layer;
                parts.Add(r.gameObject);
            }

            var body = rig.Body.transform;
            foreach (var (name, mesh, mats) in baked.Shells)
            {
                // The shell copies the body renderer's parent and local transform because
                // MakeShell already moved its vertices into the body mesh's space; any other
                // placement would offset the garment.
                var go = new GameObject("BearRiding_" + name);
                go.layer = layer;
                go.transform.SetParent(body.parent, false);
                go.transform.localPosition = body.localPosition;
                go.transform.localRotation = body.localRotation;
                go.transform.localScale = body.localScale;
                var r = go.AddComponent<SkinnedMeshRenderer>();
                r.sharedMesh = mesh;
                // Sharing the body's bones and root bone, together with the bindposes MakeShell
                // copied, makes the shell deform with the hide. Its bounds are copied from the
                // body rather than recomputed.
                r.bones = rig.Body.bones;
                r.rootBone = rig.Body.rootBone;
                r.sharedMaterials = mats;
                r.localBounds = rig.Body.localBounds;
                r.shadowCastingMode = ShadowCastingMode.On;
                parts.Add(go);
            }

            // Last, so JoinLod sees the look's renderers
            parts.JoinLod(rig.Root);
            return look;
        }

        /// <summary>The same harness on the bear standing at its rest, as a pickup in the player's hand.</summary>
        public static GameObject BuildItem(TackKind kind, int quality)
        {
            // If the rest body cannot be found, the caller still gets an empty named object, not
            // null.
            var rest = BearRest();
            var go = new GameObject("BearRiding_Item_" + kind);
            if (rest == null) return go;

            // Passing item as true makes Girth return early. This result is not cached in Looks.
            var b = Compose(rest, kind, quality, true);
            // Rigid parts go straight under the item root instead of onto bone frames.
            foreach (var kv in b.Rigid) kv.Value.Emit(go.transform, "tack");
            foreach (var sh in b.Shells)
            {
                // With skinned false, the shell stays in rest space with no weights or bindposes,
                // the same space as the rigid parts emitted above.
                var m = MakeShell(rest, sh, false);
                if (m == null) continue;
                // Part is given only the cloth material, so both are assigned afterwards to make
                // the hem submesh render too.
                MeshKit.Part(go.transform, sh.Name, m, sh.Mat, true).sharedMaterials = new[] { sh.Mat, sh.Hem };
            }
            MeshKit.CenterOnBounds(go);
            return go;
        }

        /// <summary>The bear's rest body the design is cut against.</summary>
        internal static RestBody BearRest()
        {
            // May return null; BuildItem checks for this.
            return RestBody.OfPrefab("Bjorn");
        }

        private static void SetLayer(GameObject go, int layer)
        {
            go.layer = layer;
            foreach (Transform tr in go.transform) SetLayer(tr.gameObject, layer);
        }

        /// <summary>
        /// Accumulates one design: rigid geometry per bone and material, and the list of shells
        /// still to be cut.
        /// </summary>
        private sealed class Build
        {
            public RestBody Rest;
            public TierMats M;
            public int Q;
            public bool Item;
            public readonly Dictionary<string, PartSet> Rigid = new Dictionary<string, PartSet>();
            public readonly List<Shell> Shells = new List<Shell>();

            /// <summary>
            /// Creates the bone's PartSet on first use and returns that set's builder for the
            /// material. Repeat calls with the same bone and material append to the same builder,
            /// so those pieces end up in one mesh.
            /// </summary>
            public MeshBuilder On(string bone, Material mat)
            {
                if (!Rigid.TryGetValue(bone, out PartSet set)) Rigid[bone] = set = new PartSet();
                return set[mat];
            }
        }

        /// <summary>
        /// A garment cut from the skin. Include selects rest vertex indices, Offset is how far it
        /// stands off the hide, HemDepth is how far the hem drops back inward from that, and
        /// UvTiles scales its texture.
        /// </summary>
        private sealed class Shell
        {
            public Func<int, bool> Include;
            public float Offset;
            public Material Mat;
            public Material Hem;
            public string Name;
            public float HemDepth = .04f;
            public float UvTiles = 4f;
        }

        /// <summary>
        /// Finished meshes: rigid ones tagged with their bone, and shells with their two-material
        /// arrays.
        /// </summary>
        private sealed class Baked
        {
            public readonly List<(string, Mesh, Material)> Rigid = new List<(string, Mesh, Material)>();
            public readonly List<(string, Mesh, Material[])> Shells = new List<(string, Mesh, Material[])>();
        }

        /// <summary>
        /// Each kind maps to one barding choice, so at most one of Plates and Studs runs. Coat goes
        /// first, and the later steps take ride, bags and barding so they keep clear of each other.
        /// For example, a rideable kind with bags and light barding runs Coat, Saddle, Bags and
        /// then Studs.
        /// </summary>
        private static Build Compose(RestBody rest, TackKind kind, int quality, bool item = false)
        {
            var b = new Build { Rest = rest, M = Mats.For(quality), Q = quality, Item = item };
            var ride = TackRules.IsRideable(kind);
            var bags = TackRules.HasBags(kind);
            var barding = TackRules.BardingOf(kind);

            if (barding != Barding.None) Coat(b, barding);
            if (ride) Saddle(b, barding);
            if (bags) Bags(b, ride, barding);
            if (barding == Barding.Heavy) Plates(b, ride, bags);
            else if (barding == Barding.Light) Studs(b, ride, bags);
            return b;
        }

        /// <summary>Whether the vertex is weighted mostly to a leg or tail bone.</summary>
        internal static bool IsLeg(RestBody r, int v)
        {
            // Vertices not dominated by any listed bone give -1 and are not legs.
            return Array.IndexOf(LegBones, r.DominantBoneName(v)) >= 0;
        }

        /// <summary>The head, jaw, nose and ears.</summary>
        internal static bool IsHead(string bone)
        {
            // Ordinal prefix match, so any bone whose name begins with "Ear" counts as head.
            return bone == HeadBone || bone == "Jaw" || bone == "Nose" ||
                   bone.StartsWith("Ear", StringComparison.Ordinal);
        }

        /// <summary>The cloth blanket — a sheet offset off the hide, hemmed round its lower edge.</summary>
        private static void Coat(Build b, Barding bard)
        {
            var r = b.Rest;

            // Neck vertices are kept only in a band under the top line. For example, where TopAt
            // is 2.0, heavy barding keeps neck vertices above y 1.45 and other barding keeps those
            // above 1.58.
            bool inCoat(int v)
            {
                var rv = r.Verts[v];
                var bone = r.DominantBoneName(v);
                if (IsHead(bone)) return false;
                if (bone == NeckBone)
                {
                    // Only the upper part of the neck, short of the head
                    return rv.y > r.TopAt(rv.z) - (bard == Barding.Heavy ? .55f : .42f) && rv.z < 1.28f;
                }

                if (rv.z < -1.95f || rv.z > 1.15f) return false; // past the hips, clear of the head
                // Legs are cut away only below y 1.3, and tail vertices fall through to the
                // general height test.
                if (IsLeg(r, v) && bone != "Tail" && rv.y < 1.3f) return false;
                return rv.y > 1.18f;
            }

            // The coat stands 5 cm off the hide, and its hem drops 6 cm from there, ending 1 cm
            // inside the hide.
            b.Shells.Add(new Shell { Name = "Coat", Offset = .05f, Mat = b.M.Cloth, Hem = b.M.Strap, HemDepth = .06f, UvTiles = 3f, Include = inCoat });
        }

        /// <summary>
        /// Saddle pad, seat, cantle and pommels, stirrups, girth — one set, tuned per tier.
        /// Rigid parts ride their spine bone; the pad is a skinned panel.
        /// </summary>
        private static void Saddle(Build b, Barding bard)
        {
            var r = b.Rest;
            var m = b.M;
            // Over barding the pad sits at 8 cm, which clears the coat's 5 cm.
            var pad = bard != Barding.None ? .08f : .05f;

            // The cloth pad under the saddle
            b.Shells.Add(new Shell
            {
                Name = "Pad", Offset = pad, Mat = m.Pelt, Hem = m.Strap, HemDepth = .05f, UvTiles = 2f,
                Include = v =>
                {
                    var rv = r.Verts[v];
                    // The pad spans z -1.1 to 0.12, a little past both ends of the seat (SeatBack
                    // to SeatFront), and reaches 0.78 down from the top line.
                    if (rv.z < -1.1f || rv.z > .12f) return false;
                    if (IsLeg(r, v) || IsHead(r.DominantBoneName(v))) return false;
                    return rv.y > r.TopAt(rv.z) - .78f;
                }
            });

            // Everything rigid on the saddle is measured from 2 cm above the pad.
            var arc = pad + .02f;

            // Seat — a leather slab over the back, thickest towards its front and back edges
            var rows = new Vector3[9, 15];
            var rowsOut = new Vector3[9, 15];
            for (int i = 0; i < 9; i++)
            {
                var z = Mathf.Lerp(SeatBack, SeatFront, i / 8f);
                for (int j = 0; j < 15; j++)
                {
                    var th = Mathf.Lerp(-58f, 58f, j / 14f);
                    var surface = Surf(r, z, th, out var nrm);
                    rows[i, j] = surface + nrm * arc;

                    // bulge is 0 at z -0.47 and 1 at both ends of the seat. The thickness is 0.07
                    // + 0.05·bulge² - 0.03·|th|/58, so 7 cm mid-seat on the spine, 12 cm at the
                    // front and back on the spine, and 9 cm at the front and back corners.
                    var bulge = Mathf.Abs((z + .47f) / .41f);
                    rowsOut[i, j] = surface + nrm * (arc + .07f + .05f * bulge * bulge - .03f * Mathf.Abs(th) / 58f);
                }
            }
            Slab(b.On(SeatBone, m.Leather), rows, rowsOut, 2f);

            // Pommel roll at the front of the seat
            var pommel = new List<Vector3>();
            // Thirteen points from -44° to 43.6° in 7.3° steps; the 44.1 bound leaves room for
            // float drift. The roll stands arc + 0.24 up at the centre and about arc + 0.16 at the
            // ends.
            for (float a = -44f; a <= 44.1f; a += 7.3f)
            {
                var s = Surf(r, -.04f, a, out var nrm);
                pommel.Add(s + nrm * (arc + .12f + .12f * Mathf.Cos(a * Mathf.Deg2Rad * 1.6f)));
            }
            Tube(b.On(SeatBone, m.Leather), pommel, .06f, 10);
            // Index 6 is the point at -0.2°, the one nearest the top of the roll, where the metal
            // knob sits.
            var hub = pommel[pommel.Count / 2];
            MeshKit.Ellipsoid(b.On(SeatBone, m.Metal), hub + Vector3.up * .024f, new Vector3(.07f, .05f, .07f), Quaternion.identity, 12, 7);

            // Cantle at the back of the seat, leaning back
            var cantleInner = new Vector3[2, 13];
            var cantleOuter = new Vector3[2, 13];
            for (int j = 0; j < 13; j++)
            {
                var th = Mathf.Lerp(-50f, 50f, j / 12f);
                var s = Surf(r, SeatBack, th, out var nrm);
                s += nrm * (arc + .06f);
                var bulge = .06f + .18f * Mathf.Cos(th * Mathf.Deg2Rad * 1.5f);
                cantleInner[0, j] = s + Vector3.forward * .024f;
                cantleInner[1, j] = (s + (nrm + Vector3.back * .35f).normalized * bulge) + Vector3.forward * .024f;
                cantleOuter[0, j] = s - Vector3.forward * .024f;
                cantleOuter[1, j] = (s + (nrm + Vector3.back * .35f).normalized * bulge) - Vector3.forward * .024f;
            }
            Slab(b.On(SeatBone, m.Leather), cantleInner, cantleOuter, 2f);

            // Side flaps, studs and stirrups
            var top = r.TopAt(SeatZ);
            // Everything in this loop is mirrored, with side -1 on the -x flank and +1 on +x.
            foreach (var side in new[] { -1f, 1f })
            {
                var lower = new Vector3[6, 6];
                var upper = new Vector3[6, 6];
                for (int i = 0; i < 6; i++)
                {
                    var z = Mathf.Lerp(-.78f, -.20f, i / 5f);
                    for (int j = 0; j < 6; j++)
                    {
                        // Each flap covers 50° to 96° round the body over z -0.78 to -0.20, and is
                        // 2.8 cm thick, from arc - 0.008 to arc + 0.02.
                        var th = side * Mathf.Lerp(50f, 96f, j / 5f);
                        var s = Surf(r, z, th, out var nrm);
                        lower[i, j] = s + nrm * (arc - .008f);
                        upper[i, j] = s + nrm * (arc + .02f);
                    }
                }
                Slab(b.On(SeatBone, m.Leather), lower, upper, 2f);
                // Four studs at dz -0.72, -0.57, -0.42 and -0.27.
                for (float dz = -.72f; dz < -.22f; dz += .15f)
                {
                    var s = Surf(r, dz, side * 54f, out var nrm);
                    MeshKit.Sphere(b.On(SeatBone, m.Metal), s + nrm * (arc + .06f), .022f, 8, 5);
                }

                var th2 = side * 92f;
                var edge = Surf(r, SeatZ, th2, out var nr2) + nr2 * (arc + .04f);
                // The stirrup's bottom sits 1.05 below the top line at SeatZ. The strap centre
                // lies midway between the flap edge and that point, raised 0.08, and is never
                // shorter than 0.1. The ring sits 0.07 above the bottom and the tread 0.01 below
                // it.
                var low = top - 1.05f;
                var axis = new Vector3(edge.x + side * .024f, (edge.y + low) * .5f + .08f, edge.z);
                MeshKit.Box(b.On(SeatBone, m.Strap), axis,
                    new Vector3(.016f, Mathf.Max(.1f, edge.y - low - .16f), .064f), Quaternion.identity, 4f);
                MeshKit.Torus(b.On(SeatBone, m.Metal), new Vector3(axis.x, low + .07f, edge.z), Quaternion.Euler(0, 0, 90),
                    .09f, .016f, 16, 6);
                MeshKit.Box(b.On(SeatBone, m.Metal), new Vector3(axis.x, low - .01f, edge.z), new Vector3(.12f, .02f, .12f));
            }

            // The girth ring lies at z -0.4 and rides the seat bone.
            Girth(b, SeatBone, -.4f, arc - .02f, m.Strap, m.Metal);
        }

        /// <summary>Panniers slung either side of the hips, their straps, and a band over the back.</summary>
        private static void Bags(Build b, bool ride, Barding bard)
        {
            var r = b.Rest;
            var m = b.M;
            // Bags and their band stand further off the hide under heavier barding: 0.14 for
            // heavy, 0.09 for light and 0.05 for none.
            var hang = bard == Barding.Heavy ? .14f : bard == Barding.Light ? .09f : .05f;

            // With no saddle and no barding the bags get a pad and girth of their own
            if (!ride && bard == Barding.None)
            {
                // This pad covers z -1.82 to -1.0 down to 0.45 below the top line, with its own
                // girth on Spine_01 at z -1.
                b.Shells.Add(new Shell
                {
                    Name = "BagPad", Offset = .045f, Mat = m.Pelt, Hem = m.Strap, HemDepth = .05f, UvTiles = 2f,
                    Include = v =>
                    {
                        var rv = r.Verts[v];
                        return rv.z > -1.82f && rv.z < -1.0f && !IsLeg(r, v) && rv.y > r.TopAt(rv.z) - .45f;
                    }
                });
                Girth(b, "Spine_01", -1f, .02f, m.Strap, m.Metal);
            }

            var top = r.TopAt(BagZ);
            foreach (var side in new[] { -1f, 1f })
            {
                // Pannier size grows with quality. At Q 2 the width is 0.24, the height 0.54 and
                // the length 0.66, and the centre hangs 0.48 plus half the height below the top
                // line.
                var pr = .2f + .02f * b.Q;
                var ph = .48f + .03f * b.Q;
                var pz = .58f + .04f * b.Q;
                var y = top - .48f - ph * .5f;

                // How far the flank reaches out where the pannier hangs
                var depth = 0f;
                // Six rays, three along z by two in height, come in from x = ±3 towards the
                // midline. The widest hit sets depth, and 0.8 is used when every ray misses.
                foreach (var pdz in new[] { -pz * .35f, 0f, pz * .35f })
                    foreach (var pdy in new[] { -ph * .3f, ph * .3f })
                        if (r.Cast(new Vector3(side * 3f, y + pdy, BagZ + pdz), new Vector3(-side, 0f, 0f), out var dv, out _, 3.5f))
                            depth = Mathf.Max(depth, Mathf.Abs(dv.x));

                if (depth <= 0f) depth = .8f;
                // The centre sits outboard of the flank by hang plus half the width. With depth
                // 0.8, hang 0.05 and width 0.24, x is ±0.97.
                var c = new Vector3(side * (depth + hang + pr * .5f), y, BagZ);
                // A 4° tilt about z, mirrored per side.
                var rot = Quaternion.Euler(0, 0, -side * 4f);
                var pack = b.On(BagBone, m.Leather);
                Pillow(pack, c, new Vector3(pr, ph, pz), rot);

                // The flap over the top of the pannier
                var flap = c + rot * new Vector3(side * .012f, ph * .3f, 0f);
                MeshKit.Box(pack, flap, new Vector3(pr + .032f, ph * .42f, pz + .04f), rot, 2f);

                // Strap and clasp on the outer face
                var loop = c + rot * new Vector3(side * (pr * .5f + .024f), ph * .1f, 0f);
                MeshKit.Box(b.On(BagBone, m.Strap), loop, new Vector3(.012f, ph * .55f, .08f), rot, 4f);
                MeshKit.Box(b.On(BagBone, m.Metal), loop + rot * new Vector3(side * .008f, -ph * .05f, 0f), new Vector3(.016f, .064f, .1f), rot, 2f);

                // The anchor is 70° round the back, 1 cm beyond hang. Two straps, at ±0.3 of the
                // length, run from the pannier's upper inner corner to the anchor. Each box's y
                // axis is turned onto the segment, and its height equals the segment's length.
                var anchor = Surf(r, BagZ, side * 70f, out var nrm) + nrm * (hang + .01f);
                foreach (var dz in new[] { -pz * .3f, pz * .3f })
                {
                    var to = anchor + new Vector3(0f, 0f, dz);
                    var from = new Vector3(c.x - side * pr * .35f, c.y + ph * .45f, BagZ + dz);
                    var seg = to - from;
                    MeshKit.Box(b.On(BagBone, m.Strap), (to + from) * .5f, new Vector3(.016f, seg.magnitude, .07f),
                        Quaternion.FromToRotation(Vector3.up, from - to), 4f);
                }
            }

            // The band over the back
            var rows = new Vector3[2, 17];
            var rowsOut = new Vector3[2, 17];
            for (int i = 0; i < 2; i++)
            {
                var z = BagZ + (i == 0 ? -.07f : .07f);
                for (int j = 0; j < 17; j++)
                {
                    var th = Mathf.Lerp(-96f, 96f, j / 16f);
                    var s = Surf(r, z, th, out var nrm);
                    rows[i, j] = s + nrm * (hang - .008f);
                    rowsOut[i, j] = s + nrm * (hang + .012f);
                }
            }
            Slab(b.On(BagBone, m.Strap), rows, rowsOut, 4f);
        }

        /// <summary>Skull cap, breast and neck plates in overlapping lames of the quality's stuff.</summary>
        private static void Plates(Build b, bool ride, bool bags)
        {
            var r = b.Rest;
            var m = b.M;

            // Rows of lames along the body
            for (var z = 1.02f; z > -1.9f; z -= .21f)
            {
                if (ride && z > -.98f && z < .04f) continue; // the saddle holds this stretch
                // Rows within .5 of BagZ (-1.08 through -1.71) spread 60° instead of 80° to clear
                // the panniers.
                Lame(b, NearestSpine(r, z), z, .12f, bags && Mathf.Abs(z - BagZ) < .5f ? 60f : 80f, Axis, m);
            }

            // A narrower lame round the neck at z 1.2, with a shallower axis.
            Lame(b, NeckBone, 1.2f, .09f, 66f, .45f, m);

            // A 6 by 7 grid from z 1.62 to 2.02, narrowing from ±0.17 to ±0.10. Rays are cast down
            // from y 3.6, and a miss falls back to a line sloping down from y 2.0. The plate runs
            // from 3.6 to 6.4 cm above the hit.
            var rows = new Vector3[6, 7];
            var outer = new Vector3[6, 7];
            for (int i = 0; i < 6; i++)
            {
                // The head plate, cast straight down onto the head
                var z = Mathf.Lerp(1.62f, 2.02f, i / 5f);
                var half = Mathf.Lerp(.17f, .10f, i / 5f);
                for (int j = 0; j < 7; j++)
                {
                    var x = Mathf.Lerp(-half, half, j / 6f);
                    if (!r.Cast(new Vector3(x, 3.6f, z), Vector3.down, out var p, out _, 4f))
                        p = new Vector3(x, 2f - (z - 1.62f) * .6f, z);
                    rows[i, j] = p + Vector3.up * .036f;
                    outer[i, j] = p + Vector3.up * .064f;
                }
            }
            Slab(b.On(HeadBone, m.Plate), rows, outer, 3f);

            // A metal ridge down the middle of the head plate
            Tube(b.On(HeadBone, m.Metal), new List<Vector3> { outer[0, 3] + Vector3.up * .008f, outer[5, 3] + Vector3.up * .008f }, .014f, 6);
        }

        /// <summary>One row of lames wrapped round a spine bone, with three rivets.</summary>
        private static void Lame(Build b, string bone, float zc, float half, float spread, float axisDepth, TierMats m)
        {
            // Three rows at zc - half, zc and zc + half. pull grows from 0.095 to 0.115, so each
            // row stands 1 cm further out than the one behind it and overlaps it. Rivets go on the
            // middle row's outer face at columns 1, 6 and 11; with spread 80 these are -66.7°, 0°
            // and 66.7°.
            var r = b.Rest;
            var rows = new Vector3[3, 13];
            var outer = new Vector3[3, 13];
            for (int i = 0; i < 3; i++)
            {
                var z = zc - half + 2f * half * i / 2f;
                for (int j = 0; j < 13; j++)
                {
                    var th = Mathf.Lerp(-spread, spread, j / 12f);
                    var s = Surf(r, z, th, out var nrm, axisDepth);
                    var pull = .095f + .02f * i / 2f;
                    rows[i, j] = s + nrm * pull;
                    outer[i, j] = s + nrm * (pull + .024f);
                }
            }
            Slab(b.On(bone, m.Plate), rows, outer, 3f);
            var rt = b.On(bone, m.Metal);
            foreach (var j in new[] { 1, 6, 11 })
                MeshKit.Sphere(rt, outer[1, j], .02f, 8, 5);
        }

        /// <summary>Studs through the hide wherever the barding rides free of other work.</summary>
        private static void Studs(Build b, bool ride, bool bags)
        {
            var r = b.Rest;
            var keep = new List<Vector3>();
            // Stud placement is greedy in vertex-buffer order: the first vertex of a cluster wins,
            // and any later vertex within 0.24 of a kept one is skipped. Each stud sits 7.5 cm out
            // along the vertex normal and rides that vertex's dominant bone.
            for (int v = 0; v < r.Verts.Length; v++)
            {
                var rv = r.Verts[v];
                var bone = r.DominantBoneName(v);
                if (rv.z < -1.85f || rv.z > 1.05f || rv.y < 1.45f) continue;
                if (IsLeg(r, v) || bone == NeckBone || IsHead(bone)) continue;
                // With a saddle, the vertices under the pad region are skipped: z -1.10 to 0.14,
                // down to 0.8 below the top line.
                if (ride && rv.z > -1.10f && rv.z < .14f && rv.y > r.TopAt(rv.z) - .8f) continue;
                if (bags && Mathf.Abs(rv.z - BagZ) < .5f) continue; // under the band and the panniers
                // Keep studs spaced apart from those already placed
                var clear = true;
                foreach (var k in keep)
                    if ((k - rv).sqrMagnitude < .24f * .24f) { clear = false; break; }
                if (!clear) continue;
                keep.Add(rv);
                MeshKit.Sphere(b.On(bone, b.M.Metal), rv + r.Normals[v] * .075f, .026f, 8, 5);
            }
        }

        /// <summary>The girth: a band wrapped round the body on a cast ring, with a buckle.</summary>
        private static void Girth(Build b, string bone, float z, float offset, Material strap, Material metal)
        {
            // A carried item gets no girth
            if (b.Item) return;

            // Two rings at z ± 0.05, each cast in from 2.5 out round a centre halfway between the
            // top line and Belly. For example, a top line of 2.0 puts the centre at y 1.5.
            var r = b.Rest;
            var rows = new Vector3[2, 29];
            var outer = new Vector3[2, 29];
            // Ring centre halfway down the side
            var centreY = (r.TopAt(z) + Belly) * .5f;
            for (int i = 0; i < 2; i++)
            {
                var zi = z + (i == 0 ? -.05f : .05f);
                for (int j = 0; j < 29; j++)
                {
                    // Column 0 points straight up, and column 28 reaches 360°, the same place, so
                    // the band closes on itself.
                    var th = j * 360f / 28f;
                    var radial = new Vector3(Mathf.Sin(th * Mathf.Deg2Rad), Mathf.Cos(th * Mathf.Deg2Rad), 0f);
                    var c = new Vector3(0f, centreY, zi);
                    if (!r.Cast(c + radial * 2.5f, -radial, out var p, out var nrm, 3.5f))
                    {
                        // A miss falls back to an ellipse 0.75 wide and 0.65 tall around the
                        // centre.
                        p = c + Vector3.Scale(radial, new Vector3(.75f, .65f, 0f));
                        nrm = radial;
                    }
                    rows[i, j] = p + nrm * (offset + .008f);
                    outer[i, j] = p + nrm * (offset + .024f);
                }
            }
            Slab(b.On(bone, strap), rows, outer, 4f);
            // Column 8 is at about 103°, on the +x flank just below the ring centre, so the buckle
            // is pushed out along +x.
            var hub = outer[0, 8] * .5f + outer[1, 8] * .5f;
            MeshKit.Box(b.On(bone, metal), hub + Vector3.right * .012f, new Vector3(.024f, .1f, .12f));
        }

        private static string NearestSpine(RestBody r, float z)
        {
            // SeatBone is only the starting value; the closest bone in SpineBones by z replaces
            // it.
            var best = SeatBone;
            var bd = float.MaxValue;
            foreach (var s in SpineBones)
            {
                var d = Mathf.Abs(r.BonePosition(s).z - z);
                if (d < bd) { bd = d; best = s; }
            }
            return best;
        }

        /// <summary>
        /// Surface point and outward unit normal at hide angle <paramref name="thetaDeg"/> on the
        /// cross-section at <paramref name="z"/>, cast in towards an axis <paramref name="axisDepth"/>
        /// below the body's top. The normal is the cast's, blended with the radial; when nothing is
        /// hit it is the straight radial on an ellipse.
        /// </summary>
        internal static Vector3 Surf(RestBody r, float z, float thetaDeg, out Vector3 normal, float axisDepth = Axis)
        {
            // The angle is measured from straight up, with positive angles towards +x. The ray
            // starts 2.5 out from the axis and travels 3.5, so it can reach 1 past the axis. For
            // example, 90° casts in along -x at axis height.
            var th = thetaDeg * Mathf.Deg2Rad;
            var rad = new Vector3(Mathf.Sin(th), Mathf.Cos(th), 0f);
            var c = new Vector3(0f, r.TopAt(z) - axisDepth, z);
            if (r.Cast(c + rad * 2.5f, -rad, out var hit, out var hn, 3.5f))
            {
                // The normal takes 40% from the hit and 60% from the radial direction.
                normal = (hn * .4f + rad * .6f).normalized;
                return hit;
            }
            normal = rad;
            // A miss uses an ellipse of half-width 0.75 and half-height axisDepth, so its top
            // touches the top line.
            return c + Vector3.Scale(rad, new Vector3(.75f, axisDepth, 0f));
        }

        /// <summary>A closed slab between two sheets: both faces and the walls round their rim.</summary>
        private static void Slab(MeshBuilder mb, Vector3[,] inner, Vector3[,] outer, float uvPerMeter)
        {
            // Both sheets are gridded, each facing away from the other, and then walls are built
            // round the rim to close the slab.
            int ni = inner.GetLength(0), nj = inner.GetLength(1);
            Vector3 Mid(int i, int j) => (inner[i, j] + outer[i, j]) * .5f;
            Vector3 Inside(int i, int j)
            {
                // Border indices step one inward, so the wall normal can be checked against a
                // point inside the slab. When an axis has fewer than 2 rows, the index stays where
                // it is.
                var ii = ni < 2 ? i : i == 0 ? 1 : i == ni - 1 ? ni - 2 : i;
                var jj = nj < 2 ? j : j == 0 ? 1 : j == nj - 1 ? nj - 2 : j;
                return Mid(ii, jj);
            }

            Grid(mb, outer, inner, uvPerMeter);
            Grid(mb, inner, outer, uvPerMeter);

            // The rim walks the perimeter once, covering the first row, the last column, the last
            // row reversed, then the first column reversed without its corners. With 2 by 13
            // points that gives 26 entries.
            var rim = new List<(int, int)>();
            for (int j = 0; j < nj; j++) rim.Add((0, j));
            for (int i = 1; i < ni; i++) rim.Add((i, nj - 1));
            for (int j = nj - 2; j >= 0; j--) rim.Add((ni - 1, j));
            for (int i = ni - 2; i > 0; i--) rim.Add((i, 0));

            for (int k = 0; k < rim.Count; k++)
            {
                var (i0, j0) = rim[k];
                var (i1, j1) = rim[(k + 1) % rim.Count];
                var a = outer[i0, j0]; var b = outer[i1, j1]; var c = inner[i1, j1]; var d = inner[i0, j0];
                var n = Vector3.Cross(b - a, d - a).normalized;
                var centre = (a + b + c + d) * .25f;
                var inside = (Inside(i0, j0) + Inside(i1, j1)) * .5f;
                // Wall normals are flipped where needed to point away from the slab's interior.
                // Face adds fresh vertices for each wall, so the walls shade flat.
                if (Vector3.Dot(n, centre - inside) < 0f) n = -n;
                Face(mb, a, b, c, d, n, uvPerMeter);
            }
        }

        /// <summary>
        /// Quad grid whose normals face away from <paramref name="other"/>, the sheet's partner;
        /// each quad is wound to agree with those normals.
        /// </summary>
        private static void Grid(MeshBuilder mb, Vector3[,] p, Vector3[,] other, float uvPerMeter)
        {
            // Each vertex normal comes from central differences, one-sided at the edges, and is
            // flipped to point away from the partner sheet.
            int n = p.GetLength(0), m = p.GetLength(1);
            var idx = new int[n, m];
            var v = new float[m];
            for (int i = 0; i < n; i++)
            {
                var u = 0f;
                for (int j = 0; j < m; j++)
                {
                    var ti = p[Mathf.Min(i + 1, n - 1), j] - p[Mathf.Max(i - 1, 0), j];
                    var tj = p[i, Mathf.Min(j + 1, m - 1)] - p[i, Mathf.Max(j - 1, 0)];
                    var nrm = Vector3.Cross(ti, tj).normalized;
                    if (Vector3.Dot(nrm, p[i, j] - other[i, j]) < 0f) nrm = -nrm;
                    // Texture coordinates are running arc lengths: x accumulates down i, per
                    // column, and y along j, per row. Both are scaled by uvPerMeter.
                    if (i > 0) v[j] += (p[i, j] - p[i - 1, j]).magnitude;
                    if (j > 0) u += (p[i, j] - p[i, j - 1]).magnitude;
                    idx[i, j] = mb.Add(p[i, j], nrm, new Vector2(v[j], u) * uvPerMeter);
                }
            }
            for (int i = 0; i + 1 < n; i++)
                for (int j = 0; j + 1 < m; j++)
                {
                    var a = idx[i, j]; var b = idx[i, j + 1]; var c = idx[i + 1, j + 1]; var d = idx[i + 1, j];
                    // Each quad is wound so its face normal agrees with the sum of its a and c
                    // corner normals.
                    if (Vector3.Dot(Vector3.Cross(p[i, j + 1] - p[i, j], p[i + 1, j + 1] - p[i, j]), mb.Normals[a] + mb.Normals[c]) >= 0f)
                        mb.Quad(a, b, c, d);
                    else mb.Quad(a, d, c, b);
                }
        }

        /// <summary>Quad with explicit outward normal; corner order is reversed if it faces inward.</summary>
        private static void Face(MeshBuilder mb, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 n, float uvPerMeter)
        {
            // Texture coordinates are in metres of edge length times the scale.
            var w = (b - a).magnitude * uvPerMeter;
            var h = (d - a).magnitude * uvPerMeter;
            var ia = mb.Add(a, n, new Vector2(0f, 0f));
            var ib = mb.Add(b, n, new Vector2(w, 0f));
            var ic = mb.Add(c, n, new Vector2(w, h));
            var id = mb.Add(d, n, new Vector2(0f, h));
            if (Vector3.Dot(Vector3.Cross(b - a, c - a), n) >= 0f) mb.Quad(ia, ib, ic, id);
            else mb.Quad(ia, id, ic, ib);
        }

        private static void Tube(MeshBuilder mb, List<Vector3> path, float radius, int seg)
        {
            // A path with fewer than two points produces nothing.
            if (path.Count < 2) return;
            // Each ring has seg + 1 vertices, so the seam is duplicated and u can wrap from 0 to
            // 1.
            var rows = new int[path.Count, seg + 1];
            var prev = Vector3.zero;
            var u = 0f;
            for (int i = 0; i < path.Count; i++)
            {
                var tang = (path[Mathf.Min(i + 1, path.Count - 1)] - path[Mathf.Max(i - 1, 0)]).normalized;
                Vector3 nrm;
                if (i == 0)
                    nrm = Vector3.Cross(tang, Mathf.Abs(tang.y) < .9f ? Vector3.up : Vector3.right).normalized;
                else
                    // Parallel transport: each ring keeps the frame of the one before it
                    nrm = Vector3.Cross(Vector3.Cross(tang, prev), tang).normalized;
                // If the cross product collapses, for example on a sharp turn, the frame falls
                // back to crossing with forward.
                if (nrm.sqrMagnitude < .5f) nrm = Vector3.Cross(tang, Vector3.forward).normalized;
                prev = nrm;
                var bix = Vector3.Cross(nrm, tang);
                if (i > 0) u += (path[i] - path[i - 1]).magnitude;
                for (int j = 0; j <= seg; j++)
                {
                    var a = j * Mathf.PI * 2f / seg;
                    var o = nrm * Mathf.Cos(a) + bix * Mathf.Sin(a);
                    rows[i, j] = mb.Add(path[i] + o * radius, o, new Vector2((float)j / seg, u * 4f));
                }
            }
            for (int i = 0; i + 1 < path.Count; i++)
                for (int j = 0; j < seg; j++)
                {
                    var a = rows[i, j]; var b = rows[i, j + 1]; var c = rows[i + 1, j + 1]; var d = rows[i + 1, j];
                    var pa = mb.Vertices[a]; var pb = mb.Vertices[b]; var pc = mb.Vertices[c];
                    if (Vector3.Dot(Vector3.Cross(pb - pa, pc - pa), mb.Normals[a] + mb.Normals[c]) >= 0f)
                        mb.Quad(a, b, c, d);
                    else mb.Quad(a, d, c, b);
                }
            // Spheres cap both ends of the tube.
            MeshKit.Sphere(mb, path[0], radius, seg, 4);
            MeshKit.Sphere(mb, path[path.Count - 1], radius, seg, 4);
        }

        private static void Pillow(MeshBuilder mb, Vector3 c, Vector3 size, Quaternion rot)
        {
            // A box trimmed to 82% width and 94% length, unioned with an ellipsoid of 0.53 times
            // the size, rounds the bag's edges.
            MeshKit.Box(mb, c, new Vector3(size.x * .82f, size.y, size.z * .94f), rot, 3f);
            MeshKit.Ellipsoid(mb, c, size * .53f, rot, 14, 8);
        }
        /// <summary>
        /// The main body's skin under a clearance, for garments that wear in one piece (the
        /// coat, the pads): every included vertex is pushed off by the offset along its
        /// position-averaged normal, and the open rim is hemmed down from that edge into a
        /// second submesh. Built with uvs and tangents.
        /// </summary>
        private static Mesh MakeShell(RestBody r, Shell s, bool skinned)
        {
            var nv = r.Verts.Length;
            var included = new bool[nv];
            // Include is evaluated once for every rest vertex.
            for (int v = 0; v < nv; v++) included[v] = s.Include(v);

            // Vertices sharing a position share a key, so seams don't split the shell
            var key = new int[nv];
            var dict = new Dictionary<Vector3Int, int>();
            var wsum = new Dictionary<int, Vector3>();
            for (int v = 0; v < nv; v++)
            {
                var p = r.Verts[v];
                // Positions are welded on a 0.5 mm grid (×2000). The key is the first vertex index
                // found at that spot, and wsum adds up the normals of every vertex there, so split
                // normals average into one.
                var q = new Vector3Int(Mathf.RoundToInt(p.x * 2000f), Mathf.RoundToInt(p.y * 2000f), Mathf.RoundToInt(p.z * 2000f));
                if (!dict.TryGetValue(q, out var k)) dict[q] = k = v;
                key[v] = k;
                wsum[k] = (wsum.TryGetValue(k, out var sum) ? sum : Vector3.zero) + r.Normals[v];
            }

            var keep = new List<int>();
            for (int t = 0; t + 2 < r.Tris.Length; t += 3)
            {
                int a = r.Tris[t], b = r.Tris[t + 1], c = r.Tris[t + 2];
                // Only triangles with all three corners included are kept.
                if (included[a] && included[b] && included[c]) { keep.Add(a); keep.Add(b); keep.Add(c); }
            }
            if (keep.Count == 0) return null;

            var shellVerts = new List<Vector3>();
            var nn = new List<Vector3>();
            var uv = new List<Vector2>();
            var bw = new List<BoneWeight>();
            var map = new Dictionary<int, int>();
            // Outer vertices are cached by their original index, not their weld key, so seam
            // duplicates stay separate but are pushed along the same averaged normal. Inner hem
            // vertices never match push == Offset, so each call adds a new one.
            int Vert(int v, float push, bool outer)
            {
                var key2 = outer ? v : -1 - v;
                if (push == s.Offset && map.TryGetValue(key2, out var m)) return m;
                var n = wsum[key[v]].normalized;
                var p = r.Verts[v] + n * push;
                shellVerts.Add(p); nn.Add(n);

                // u runs along the body, v round it about the axis below the top line
                var axisY = r.TopAt(p.z) - Axis;
                // u runs UvTiles per metre of z. v is the angle in radians about a line
                // Axis below the top, so a full turn spans about 1.57 × UvTiles.
                uv.Add(new Vector2(p.z * s.UvTiles, Mathf.Atan2(p.x, p.y - axisY) * .25f * s.UvTiles));
                // Without a weights array, or past its end, the vertex gets a default BoneWeight.
                bw.Add(r.Weights != null && v < r.Weights.Length ? r.Weights[v] : default);
                if (push == s.Offset) map[key2] = shellVerts.Count - 1;
                return shellVerts.Count - 1;
            }

            var outerTris = new List<int>();
            // Counts each welded edge across the kept triangles. A count of 1 marks the garment's
            // open boundary.
            var edgeUses = new Dictionary<long, int>();
            for (int t = 0; t < keep.Count; t += 3)
            {
                outerTris.Add(Vert(keep[t], s.Offset, true));
                outerTris.Add(Vert(keep[t + 1], s.Offset, true));
                outerTris.Add(Vert(keep[t + 2], s.Offset, true));
                for (int i = 0; i < 3; i++)
                {
                    var e = EdgeKey(key[keep[t + i]], key[keep[t + (i + 1) % 3]]);
                    edgeUses[e] = (edgeUses.TryGetValue(e, out var n) ? n : 0) + 1;
                }
            }

            var hemTris = new List<int>();
            for (int t = 0; t < keep.Count; t += 3)
                for (int i = 0; i < 3; i++)
                {
                    int a = keep[t + i], b = keep[t + (i + 1) % 3];
                    if (edgeUses[EdgeKey(key[a], key[b])] != 1) continue;
                    var a0 = Vert(a, s.Offset, true); var b0 = Vert(b, s.Offset, true);
                    var a1 = Vert(a, s.Offset - s.HemDepth, false); var b1 = Vert(b, s.Offset - s.HemDepth, false);
                    // For each boundary edge, a quad joins the outer edge to the inner edge at
                    // Offset - HemDepth. It is emitted in both windings, four triangles, so the
                    // hem shows from either side.
                    hemTris.AddRange(new[] { a0, b1, b0, a0, a1, b1, a0, b0, b1, a0, b1, a1 });
                }

            // Rest-space verts go into the mesh's own space for the skinned renderer
            if (skinned)
                for (int i = 0; i < shellVerts.Count; i++)
                {
                    // RootToMesh carries rest-space points into the body mesh's own space.
                    shellVerts[i] = r.RootToMesh.MultiplyPoint3x4(shellVerts[i]);
                    nn[i] = r.RootToMesh.MultiplyVector(nn[i]).normalized;
                }
            var mesh = new Mesh { name = "BearRiding_" + s.Name };
            // Meshes over 65000 vertices switch to 32-bit indices.
            if (shellVerts.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(shellVerts);
            mesh.SetNormals(nn);
            mesh.SetUVs(0, uv);
            mesh.subMeshCount = 2;
            mesh.SetTriangles(outerTris, 0);
            mesh.SetTriangles(hemTris, 1);
            if (skinned)
            {
                // One weight per vertex, in the same order as the vertices, with the rest body's
                // bindposes.
                mesh.boneWeights = bw.ToArray();
                mesh.bindposes = r.BindPoses;
            }
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Puts the smaller index in the high 32 bits and the larger in the low bits, so (5, 3) and
        /// (3, 5) give the same key.
        /// </summary>
        private static long EdgeKey(int a, int b)
            => a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
    }
}
