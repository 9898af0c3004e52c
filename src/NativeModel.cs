/*
 * Builds a gyrocopter's visual model and physical rig from meshes borrowed from existing game
 * prefabs. ModelSpec.Parts returns a fixed, hand-placed list of NativePart records (name, source
 * prefab and child path, local position, target size, Euler rotation and pivot group), with Link
 * turning two end points into one beam record. NativeModel.Build walks that list, and Copy clones
 * each part's meshes under the group pivot named by the part, scaled so the native mesh fills the
 * requested size. Build then adds colliders, two seats, cargo storage, a spotlight and a
 * synthesised looping sound, and hands the moving pivots and components to
 * GyroController.Configure.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;

namespace CoreGyro
{
    /// <summary>
    /// A plain float triple used by the model tables for positions, sizes and Euler angles in
    /// degrees; NativeModel.V converts it to a Vector3 when parts are instantiated.
    /// </summary>
    internal struct P
    {
        public float X, Y, Z;

        public P(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }

    /// <summary>
    /// One entry of the model table: which native mesh to borrow and where, how big and at what
    /// angle to place it under its group pivot.
    /// </summary>
    internal sealed class NativePart
    {
        public string Name;
        /// <summary>
        /// Prefab name passed to GyroPlugin.Native; Path is then looked up with Transform.Find
        /// beneath that prefab's root, so every mesh under that child is copied together.
        /// </summary>
        public string Prefab;
        public string Path;
        /// <summary>
        /// Chooses the parent pivot in Build: "Body", "Rotor", "Pusher" or "Stick"; any other value
        /// is not a key of Build's group dictionary and makes the indexer throw.
        /// </summary>
        public string Group;
        public string Tone;
        /// <summary>
        /// Local position relative to the group pivot, not to the whole model, so Rotor parts at
        /// (0,0,0) sit on the rotor pivot itself.
        /// </summary>
        public P Position;
        /// <summary>
        /// Final extent of the copied mesh's measured bounds along each local axis; Copy scales
        /// each axis separately to reach it, so proportions of the native mesh are not kept.
        /// </summary>
        public P Size;
        public P Rotation;

        public NativePart(string name, string prefab, string path, P position,
            P size, P rotation, string group = "Body")
        {
            Name = name;
            Prefab = prefab;
            Path = path;
            Position = position;
            Size = size;
            Rotation = rotation;
            Group = group;
            // Tone is derived once from the name at construction; changing Name afterwards does
            // not update it.
            Tone = Style(name);
        }

        /// <summary>
        /// Maps a part name to a material tone by case-sensitive substring tests, first match
        /// winning. For example "Engine copper housing" gives Brass, "Seat cushion" gives Leather,
        /// "Hub stationary brace" misses the lowercase "hub" test and becomes Iron through
        /// "stationary", "Deck plank" gives Timber and "Tail fin" falls through to Frame.
        /// </summary>
        private static string Style(string name)
        {
            if (name.Contains("copper") || name.Contains("hub") ||
                name.Contains("rivet"))
            {
                return "Brass";
            }
            if (name.Contains("cushion") || name.Contains("leather grip"))
            {
                return "Leather";
            }
            // Checked after the Brass test, so "Survey copper guard" stays Brass while "Pusher
            // guard" and "Guard diagonal support" become Iron.
            if (name.Contains("guard") || name.Contains("Guard") ||
                name.Contains("shaft") || name.Contains("propeller mount") ||
                name.Contains("stationary") || name.Contains("axle") ||
                name.Contains("bearing"))
            {
                return "Iron";
            }
            if (name.Contains("infill"))
            {
                return "Timber";
            }
            if (name.Contains("chest") || name.Contains("Deck") ||
                name.Contains("blade"))
            {
                return "Timber";
            }
            return "Frame";
        }
    }

    /// <summary>
    /// Fixed layout of every part, in body-local metres, with +Z toward the nose and +Y up.
    /// </summary>
    internal static class ModelSpec
    {
        /// <summary>
        /// Position of the pilot chair in the body; Build finds the seat through the part named
        /// "Pilot chair".
        /// </summary>
        internal static readonly P PilotSeat = new P(0f, 1.17f, 0.52f);
        /// <summary>
        /// Shared by the stick group pivot in Build and the stick's copper base part, so the Stick
        /// group parts below are offsets from this point.
        /// </summary>
        internal static readonly P StickPivot = new P(0f, 0.87f, 0.92f);

        /// <summary>
        /// Appends one beam whose local X axis runs from one point to the other: X size is the
        /// distance, Y and Z use the given thickness, and the part is centred at the midpoint.
        /// </summary>
        private static void Link(List<NativePart> parts, string name, P from,
            P to, float thickness, string prefab = "wood_beam",
            string path = "new")
        {
            double dx = to.X - from.X;
            double dy = to.Y - from.Y;
            double dz = to.Z - from.Z;
            float length = (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
            // Unity's Euler order applies the Z (pitch) turn before the Y (yaw) turn, and a
            // positive Y turn swings +X toward -Z, hence the negated dz. Example: from
            // (0.9,y,0.88) to (0.72,y,1.12) gives dx -0.18, dz 0.24, length 0.3 and yaw about
            // -126.87 degrees, which maps +X onto (-0.6, 0, 0.8).
            float yaw = (float)(Math.Atan2(-dz, dx) * 180.0 / Math.PI);
            float pitch = (float)(Math.Atan2(dy, Math.Sqrt(dx * dx + dz * dz)) *
                                  180.0 / Math.PI);
            // Example: a rail upright from (x,0.77,z) to (x,1.18,z) has dx and dz zero, so length
            // 0.41, yaw 0 and pitch 90, centred at y 0.975.
            parts.Add(new NativePart(name, prefab, path,
                new P((from.X + to.X) / 2f, (from.Y + to.Y) / 2f,
                    (from.Z + to.Z) / 2f),
                new P(length, thickness, thickness),
                new P(0f, yaw, pitch)));
        }

        /// <summary>
        /// Returns a new list on each call, ordered as it is built. Build relies on the names
        /// "Pilot chair", "Cargo chest body", "Engine core" and "Survey core", and on "wheel"
        /// appearing in names.
        /// </summary>
        internal static List<NativePart> Parts()
        {
            List<NativePart> parts = new List<NativePart>();
            for (int i = 0; i < 7; i++)
            {
                // Planks shorten toward the sides: i 3 gives 2.5, i 0 or 6 gives 1.99. With z
                // centre length/2 - 1.175, every plank's rear end sits at z -1.175 while the front
                // ends step back, from 1.325 at the centre to 0.815 at the outer planks; x runs
                // from -0.795 to 0.795.
                float length = 2.5f - Math.Abs(i - 3) * 0.17f;
                parts.Add(new NativePart("Deck plank", "wood_beam", "new",
                    new P((i - 3) * 0.265f, 0.58f, length / 2f - 1.175f),
                    new P(length, 0.14f, 0.25f), new P(0f, 90f, 0f)));
            }
            foreach (float x in new[] { -0.9f, 0.9f })
            {
                parts.Add(new NativePart("Side rail", "wood_beam", "new",
                    new P(x, 0.76f, 0.05f), new P(2.45f, 0.12f, 0.12f),
                    new P(0f, 90f, 0f)));
                // x * 1.2 puts the rear wheels at ±1.08, outside the side rails at ±0.9, on the
                // same z as the rear axle.
                parts.Add(new NativePart("Rear wheel", "Cart",
                    "Wheel1/default", new P(x * 1.2f, 0.35f, -0.7f),
                    new P(0.18f, 0.7f, 0.7f), new P(0f, 0f, 0f)));
            }
            parts.Add(new NativePart("Nose wheel", "Cart", "Wheel1/default",
                new P(0f, 0.3f, 1.35f), new P(0.15f, 0.6f, 0.6f),
                new P(0f, 0f, 0f)));
            parts.Add(new NativePart("Front fork", "wood_beam", "new",
                new P(0f, 0.63f, 1.15f), new P(0.12f, 0.65f, 0.12f),
                new P(-12f, 0f, 0f)));
            parts.Add(new NativePart("Pilot chair", "piece_chair02",
                "New/high", PilotSeat, new P(0.72f, 1.14f, 0.73f),
                new P(0f, 0f, 0f)));
            parts.Add(new NativePart("Cargo chest body", "piece_chest_wood",
                "New/woodchest", new P(0.58f, 0.99f, -0.64f),
                new P(0.92f, 0.43f, 0.6f), new P(0f, 90f, 0f)));
            parts.Add(new NativePart("Cargo chest lid", "piece_chest_wood",
                "New/woodchesttop_closed", new P(0.58f, 1.25f, -0.64f),
                new P(0.92f, 0.15f, 0.6f), new P(0f, 90f, 0f)));
            // A 2.88-long beam turned 90 degrees about Z so its length stands vertical, spanning y
            // 0.6 to 3.48; Build's mast collider repeats this centre and size.
            parts.Add(new NativePart("Rotor mast", "wood_beam", "new",
                new P(0f, 2.04f, -0.46f), new P(2.88f, 0.2f, 0.2f),
                new P(0f, 0f, 90f)));
            foreach (float x in new[] { -0.74f, 0.74f })
            {
                // Braces sit at x ±0.37 and lean by -26 or +26 degrees about Z according to side.
                parts.Add(new NativePart("Mast brace", "wood_beam", "new",
                    new P(x * 0.5f, 1.38f, -0.48f),
                    new P(0.1f, 1.75f, 0.12f), new P(0f, 0f, x < 0f ? -26 : 26)));
            }
            parts.Add(new NativePart("Engine core", "SurtlingCore",
                "attach/core", new P(0f, 1.42f, -1.05f),
                new P(0.46f, 0.46f, 0.46f), new P(0f, 0f, 0f)));
            foreach (float x in new[] { -0.31f, 0.31f })
            {
                parts.Add(new NativePart("Engine copper housing", "Copper",
                    "model", new P(x, 1.4f, -1.05f),
                    new P(0.13f, 0.51f, 0.55f), new P(0f, 0f, 0f)));
            }
            parts.Add(new NativePart("Engine platform", "wood_beam", "new",
                new P(0f, 1.1f, -1.05f), new P(0.9f, 0.11f, 0.7f),
                new P(0f, 0f, 0f)));
            // Rotor group: positions here are relative to the MainRotor pivot that Build places at
            // (0, 3.5, -0.46), just above the mast top.
            parts.Add(new NativePart("Rotor bearing", "Cart",
                "Wheel1/default", new P(0f, 0f, 0f), new P(0.12f, 0.45f, 0.45f),
                new P(0f, 0f, 90f), "Rotor"));
            foreach (int side in new[] { -1, 1 })
            {
                // Each 3.15-long blade is offset 1.64 from the hub, spanning 0.065 to 3.215 on its
                // side; the opposite z offsets of ±0.06 stagger the pair.
                parts.Add(new NativePart("Main rotor blade", "wood_beam", "new",
                    new P(side * 1.64f, 0.04f, side * 0.06f),
                    new P(3.15f, 0.07f, 0.26f), new P(0f, 0f, 0f), "Rotor"));
            }
            foreach (int side in new[] { -1, 1 })
            {
                // Pusher group: blades run from the pusher pivot to y ±0.7, each tilted 9 degrees
                // about Z in opposite senses, inside the 0.88-radius guard ring built below.
                parts.Add(new NativePart("Pusher blade", "wood_beam", "new",
                    new P(0f, side * 0.35f, 0f), new P(0.14f, 0.7f, 0.07f),
                    new P(0f, 0f, side * 9f), "Pusher"));
            }
            parts.Add(new NativePart("Pusher hub", "Copper", "model",
                new P(0f, 0f, 0f), new P(0.2f, 0.2f, 0.15f),
                new P(0f, 0f, 0f), "Pusher"));
            parts.Add(new NativePart("Tail boom", "wood_beam", "new",
                new P(0f, 0.8f, -1.8f), new P(0.12f, 0.12f, 1.75f),
                new P(0f, 0f, 0f)));
            parts.Add(new NativePart("Tail fin", "wood_beam", "new",
                new P(0f, 1.13f, -2.55f), new P(0.065f, 0.82f, 0.55f),
                new P(0f, 0f, 0f)));
            parts.Add(new NativePart("Tailplane", "wood_beam", "new",
                new P(0f, 0.94f, -2.45f), new P(1.0f, 0.055f, 0.35f),
                new P(0f, 0f, 0f)));
            parts.Add(new NativePart("Survey copper mount", "Copper",
                "model", new P(0f, 0.48f, 0.1f), new P(0.32f, 0.06f, 0.34f),
                new P(0f, 0f, 0f)));
            parts.Add(new NativePart("Survey core", "SurtlingCore",
                "attach/core", new P(0f, 0.36f, 0.1f),
                new P(0.22f, 0.18f, 0.22f), new P(0f, 0f, 0f)));
            foreach (float x in new[] { -0.16f, 0.16f })
            {
                parts.Add(new NativePart("Survey copper yoke", "Copper",
                    "model", new P(x, 0.4f, 0.1f), new P(0.035f, 0.17f, 0.1f),
                    new P(0f, 0f, 0f)));
            }
            const int guardSegments = 8;
            for (int i = 0; i < guardSegments; i++)
            {
                // Eight chords of a horizontal circle of radius 0.18 centred at (0, 0.265, 0.1);
                // each chord is 2 × 0.18 × sin(22.5°), about 0.138 long, and the last segment ends
                // where the first begins.
                double angle = i * 360.0 / guardSegments * Math.PI / 180.0;
                double next = (i + 1) * 360.0 / guardSegments * Math.PI / 180.0;
                Link(parts, "Survey copper guard", new P(
                        (float)Math.Cos(angle) * 0.18f, 0.265f,
                        .1f + (float)Math.Sin(angle) * .18f),
                    new P((float)Math.Cos(next) * .18f, .265f,
                        .1f + (float)Math.Sin(next) * .18f),
                    .025f, "Copper", "model");
            }
            foreach (float y in new[] { 1.18f, 2.25f, 3.27f })
            {
                parts.Add(new NativePart("Mast copper collar", "Copper",
                    "model", new P(0f, y, -0.46f), new P(0.25f, 0.085f, 0.25f),
                    new P(0f, 0f, 0f)));
            }
            foreach (float x in new[] { -0.9f, 0.9f })
            {
                foreach (float z in new[] { -0.86f, 0.86f })
                {
                    parts.Add(new NativePart("Rail copper strap", "Copper",
                        "model", new P(x, 0.77f, z), new P(0.15f, 0.14f, 0.065f),
                        new P(0f, 0f, 0f)));
                }
            }
            parts.Add(new NativePart("Rear axle", "wood_beam", "new",
                new P(0f, 0.35f, -0.7f), new P(2.18f, 0.1f, 0.1f),
                new P(0f, 0f, 0f)));
            foreach (float x in new[] { 0f })
            {
                parts.Add(new NativePart("Seat cushion", "wood_beam", "new",
                    new P(x, 1.04f, 0.6f), new P(0.58f, 0.12f, 0.48f),
                    new P(0f, 0f, 0f)));
                parts.Add(new NativePart("Back cushion", "wood_beam", "new",
                    new P(x, 1.34f, 0.43f), new P(0.52f, 0.58f, 0.09f),
                    new P(-9f, 0f, 0f)));
            }
            for (int i = 0; i < 24; i++)
            {
                // Twenty-four segments every 15 degrees round a vertical ring of radius 0.88
                // centred at (0, 1.8, -1.85), the pusher pivot. Adding 90 degrees turns each
                // 0.24-long segment tangent to the ring; the circumference share is about 0.23, so
                // neighbours overlap slightly.
                float angle = i * 15f;
                double radians = angle * Math.PI / 180.0;
                parts.Add(new NativePart("Pusher guard", "wood_beam", "new",
                    new P((float)Math.Cos(radians) * 0.88f,
                        1.8f + (float)Math.Sin(radians) * 0.88f, -1.85f),
                    new P(0.24f, 0.045f, 0.045f), new P(0f, 0f, angle + 90f)));
            }
            foreach (float z in new[] { -0.86f, -0.36f })
            {
                parts.Add(new NativePart("Cargo copper band", "Copper",
                    "model", new P(0.58f, 1.32f, z), new P(0.64f, 0.035f, 0.06f),
                    new P(0f, 0f, 0f)));
            }
            foreach (float x in new[] { -0.82f, 0.82f })
            {
                foreach (float z in new[] { -0.96f, 0f, 0.96f })
                {
                    parts.Add(new NativePart("Chassis rivet", "Copper", "model",
                        new P(x, 0.84f, z), new P(0.055f, 0.045f, 0.055f),
                        new P(0f, 0f, 0f)));
                }
            }
            foreach (int side in new[] { -1, 1 })
            {
                parts.Add(new NativePart("Angled dashboard", "wood_beam", "new",
                    new P(side * 0.25f, 1.04f, 1.08f),
                    new P(0.5f, 0.26f, 0.13f), new P(-16f, side * 10f, 0f)));
            }
            foreach (float x in new[] { -0.27f, 0f, 0.27f })
            {
                parts.Add(new NativePart("Gauge copper bezel", "Cart",
                    "Wheel1/default", new P(x, 1.10f, 1.17f),
                    new P(0.04f, 0.17f, 0.17f), new P(0f, 90f, 0f)));
            }
            foreach (float x in new[] { -0.9f, 0.9f })
            {
                parts.Add(new NativePart("Upper side rail", "wood_beam", "new",
                    new P(x, 1.18f, -0.04f), new P(2.05f, 0.09f, 0.09f),
                    new P(0f, 90f, 0f)));
                foreach (float z in new[] { -0.9f, -0.12f, 0.82f })
                {
                    // Three uprights per side join the lower rail height 0.77 to the upper rail at
                    // 1.18, each capped by a copper joint at its top.
                    Link(parts, "Rail upright", new P(x, 0.77f, z),
                        new P(x, 1.18f, z), 0.065f);
                    parts.Add(new NativePart("Upper rail copper joint", "Copper",
                        "model", new P(x, 1.18f, z), new P(0.12f, 0.08f, 0.12f),
                        new P(0f, 0f, 0f)));
                }
            }
            foreach (float z in new[] { -0.885f, 0.885f })
            {
                // The outer loop's values set the X coordinate, putting three boards per side at x
                // ±0.885 and heights 0.84, 0.96 and 1.08, each 1.96 long along Z.
                foreach (float y in new[] { 0.84f, 0.96f, 1.08f })
                {
                    parts.Add(new NativePart("Side timber infill", "wood_beam", "new",
                        new P(z, y, -0.04f), new P(1.96f, 0.105f, 0.075f),
                        new P(0f, 90f, 0f)));
                }
            }
            // The horizontal front layers form the bow line.
            foreach (int side in new[] { -1, 1 })
            {
                foreach (float y in new[] { 0.84f, 0.96f, 1.08f })
                {
                    P first = new P(side * .9f, y, .88f);
                    P second = new P(side * .72f, y, 1.12f);
                    P third = new P(side * .32f, y, 1.35f);
                    P tip = new P(0f, y, 1.40f);
                    // Four points trace the bow from the side rail at z 0.88 to the nose tip at z
                    // 1.40, giving three beams per layer.
                    P[] points = new[] { first, second, third, tip };
                    for (int i = 0; i < points.Length - 1; i++)
                    {
                        Link(parts, "Front timber infill", points[i],
                            points[i + 1], 0.075f);
                        // Link appends its beam last, so this reads it back and swaps its square
                        // section for 0.105 high by 0.075 thick, matching the side infill boards;
                        // it must directly follow the Link call.
                        NativePart last = parts[parts.Count - 1];
                        last.Size = new P(last.Size.X, 0.105f, 0.075f);
                    }
                }
            }
            // Engine is at z=-1.05 and pusher at z=-1.85. Run a shaft from
            // the engine back to the pusher, with a coupling collar.
            Link(parts, "Engine drive shaft", new P(0f, 1.73f, -1.1f),
                new P(0f, 1.8f, -1.76f), 0.1f);
            // The coupling sits on the drive shaft, whose centre line climbs from y 1.73 to 1.8
            // between z -1.1 and -1.76.
            parts.Add(new NativePart("Engine copper coupling", "Copper",
                "model", new P(0f, 1.75f, -1.30f),
                new P(0.22f, 0.22f, 0.18f), new P(0f, 0f, 0f)));
            foreach (float x in new[] { -0.34f, 0.34f })
            {
                // Both mounts and both hub braces end at (±0.34, 1.8, -1.69) and meet the shaft
                // end at (0, 1.8, -1.76), just ahead of the pusher pivot at z -1.85.
                Link(parts, "Engine propeller mount", new P(x, 1.13f, -1.1f),
                    new P(x, 1.8f, -1.69f), 0.085f);
                // Doubling x places these supports at ±0.68, rising from the rail level toward the
                // lower part of the pusher guard ring.
                Link(parts, "Guard diagonal support", new P(x * 2f, 0.8f, -1.28f),
                    new P(x * 2f, 1.23f, -1.8f), 0.06f);
                Link(parts, "Hub stationary brace", new P(x, 1.8f, -1.69f),
                    new P(0f, 1.8f, -1.76f), 0.065f);
            }
            foreach (int side in new[] { -1, 1 })
            {
                // Curved bow: long flowing edges into the nose rather than a
                // straight vertical front frame.
                P first = new P(side * .9f, 1.18f, .88f);
                // The same bow points as the infill layers, at the upper rail height 1.18, so the
                // swept rail caps those layers.
                P second = new P(side * .72f, 1.18f, 1.12f);
                P third = new P(side * .32f, 1.18f, 1.35f);
                P tip = new P(0f, 1.18f, 1.4f);
                Link(parts, "Swept front rail", first, second, .075f);
                Link(parts, "Swept front rail", second, third, .075f);
                Link(parts, "Swept front rail", third, tip, .075f);
                // Runs from low on the side frame up to the third bow point, where the copper
                // joint below covers the meeting.
                Link(parts, "Bow diagonal strut", new P(side * .8f, .7f, .89f),
                    third, .06f);
                Link(parts, "Nose copper trim", new P(side * .8f, .64f, .88f),
                    new P(0f, .64f, 1.4f), .045f, "Copper", "model");
                parts.Add(new NativePart("Bow copper joint", "Copper", "model",
                    third, new P(.1f, .09f, .1f), new P(0f, side * 25f, 0f)));
            }
            // A vertical post at the nose tip joining the copper trim height 0.64 region to the
            // swept rails at 1.18, where the cap sits.
            Link(parts, "Front central upright", new P(0f, .66f, 1.4f),
                new P(0f, 1.18f, 1.4f), .065f);
            parts.Add(new NativePart("Bow copper cap", "Copper", "model",
                new P(0f, 1.18f, 1.4f), new P(.12f, .09f, .1f),
                new P(0f, 45f, 0f)));
            // Passenger handhold on the mast.
            parts.Add(new NativePart("Passenger leather grip", "wood_beam",
                "new", new P(0f, 1.84f, -0.46f), new P(0.25f, 0.34f, 0.25f),
                new P(0f, 0f, 0f)));
            foreach (float y in new[] { 1.66f, 2.02f })
            {
                parts.Add(new NativePart("Passenger grip copper collar", "Copper",
                    "model", new P(0f, y, -0.46f), new P(0.27f, 0.035f, 0.27f),
                    new P(0f, 0f, 0f)));
            }
            // Stick group: these offsets are from StickPivot; the shaft and collar lean -12
            // degrees about X to match each other.
            parts.Add(new NativePart("Control stick shaft", "wood_beam", "new",
                new P(0f, 0.25f, -0.055f), new P(0.045f, 0.5f, 0.045f),
                new P(-12f, 0f, 0f), "Stick"));
            parts.Add(new NativePart("Control copper collar", "Copper", "model",
                new P(0f, 0.46f, -0.1f), new P(0.075f, 0.09f, 0.075f),
                new P(-12f, 0f, 0f), "Stick"));
            parts.Add(new NativePart("Control leather grip", "wood_beam", "new",
                new P(0f, 0.54f, -0.12f), new P(0.2f, 0.065f, 0.065f),
                new P(0f, 0f, 0f), "Stick"));
            // Placed in the body group, not the stick group, so it stays still while the stick
            // pivot moves.
            parts.Add(new NativePart("Control copper base", "Copper", "model",
                StickPivot, new P(0.14f, 0.09f, 0.14f),
                new P(0f, 0f, 0f)));
            return parts;
        }
    }

    internal static class NativeModel
    {
        /// <summary>
        /// Created once by RollingContact and shared by every wheel collider.
        /// </summary>
        private static PhysicsMaterial wheelMaterial;
        /// <summary>
        /// Cached by EngineSound so the clip is synthesised once per process.
        /// </summary>
        private static AudioClip engineClip;

        internal static Vector3 V(P p)
        {
            return new Vector3(p.X, p.Y, p.Z);
        }

        /// <summary>
        /// SetParent with false keeps the given local position instead of preserving a world pose,
        /// which all the body-local tables depend on.
        /// </summary>
        private static GameObject Child(Transform parent, string name,
            Vector3 position)
        {
            GameObject child = new GameObject(name);
            child.transform.SetParent(parent, false);
            child.transform.localPosition = position;
            child.layer = LayerMask.NameToLayer("piece");
            return child;
        }

        /// <summary>
        /// Friction 0.03 with Minimum combine means a wheel contact uses the lower of the two
        /// colliders' frictions, so at most 0.03; zero bounciness with Minimum keeps contacts from
        /// rebounding.
        /// </summary>
        private static PhysicsMaterial RollingContact()
        {
            if (!wheelMaterial)
            {
                wheelMaterial = new PhysicsMaterial("CoreGyro_RollingContact")
                {
                    staticFriction = .03f,
                    dynamicFriction = .03f,
                    bounciness = 0f,
                    frictionCombine = PhysicsMaterialCombine.Minimum,
                    bounceCombine = PhysicsMaterialCombine.Minimum
                };
            }
            return wheelMaterial;
        }

        // Native meshes keep their apparent Valheim proportions. A child holder is sized
        // to the original mesh and a fitted child carries the content, so later engine
        // rotations rotate the assembly about the part pivot instead of spinning its
        // mesh-centre offset around an imaginary centre.
        private sealed class Fit
        {
            /// <summary>
            /// Placed at the part's position and rotation with unit scale; colliders and seats are
            /// attached here.
            /// </summary>
            internal GameObject Holder;
            /// <summary>
            /// Scaled and offset child holding the mesh copies; its local space matches the source
            /// prefab root's space, which Build uses to map the chair attach point.
            /// </summary>
            internal Transform Content;
            /// <summary>
            /// Measured extent of the copied meshes in the source root's space, before scaling.
            /// </summary>
            internal Bounds Bounds;
            internal Transform SourceRoot;
        }

        /// <summary>
        /// Copies the meshes under the part's path into the parent. It measures their combined
        /// bounds in the source root's space, scales a content child so that extent becomes
        /// part.Size, and shifts it so the bounds centre lands on the holder origin.
        /// </summary>
        private static Fit Copy(NativePart part, Transform parent)
        {
            GameObject source = GyroPlugin.Native(part.Prefab);
            Transform root = source.transform.Find(part.Path);
            // Inactive children are included; the second loop below uses the same array and skips
            // the same entries so measurement and copying agree.
            MeshFilter[] filters = root.GetComponentsInChildren<MeshFilter>(true);
            Bounds raw = new Bounds();
            // The first corner seeds the bounds; seeding from a default Bounds would wrongly pull
            // the origin into the extent.
            bool init = false;
            foreach (MeshFilter f in filters)
            {
                MeshRenderer r = f.GetComponent<MeshRenderer>();
                if (!f.sharedMesh || !r) continue;
                // Maps the mesh's local space into the source prefab root's space, so nested
                // transforms under the path are accounted for.
                Matrix4x4 m = source.transform.worldToLocalMatrix *
                    f.transform.localToWorldMatrix;
                Bounds b = f.sharedMesh.bounds;
                // The three low bits of i choose the sign on each axis, enumerating all eight
                // corners of the mesh's bounding box.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 p = m.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1,
                            (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                    if (init) raw.Encapsulate(p); else { raw = new Bounds(p, Vector3.zero); init = true; }
                }
            }
            // Reached when no filter has both a mesh and a renderer.
            if (!init) throw new InvalidOperationException("Native mesh missing: " + part.Prefab + "/" + part.Path);
            GameObject holder = Child(parent, part.Name, V(part.Position));
            holder.transform.localRotation = Quaternion.Euler(V(part.Rotation));
            GameObject content = Child(holder.transform, "Native visual", Vector3.zero);
            // Per-axis scale from measured size to requested size; the 0.001 floor keeps a flat
            // mesh from dividing by zero. Example: raw x size 2 with Size.X 2.5 gives 1.25.
            Vector3 sc = new Vector3(part.Size.X / Mathf.Max(.001f, raw.size.x),
                part.Size.Y / Mathf.Max(.001f, raw.size.y),
                part.Size.Z / Mathf.Max(.001f, raw.size.z));
            content.transform.localScale = sc;
            // Moves the scaled bounds centre onto the holder origin, so the holder's rotation
            // turns the part about its visual centre. Example: raw centre x 0.4 with scale 1.25
            // puts the content at x -0.5.
            content.transform.localPosition = -Vector3.Scale(raw.center, sc);
            foreach (MeshFilter f in filters)
            {
                MeshRenderer r = f.GetComponent<MeshRenderer>();
                if (!r || !f.sharedMesh) continue;
                Matrix4x4 m = source.transform.worldToLocalMatrix *
                    f.transform.localToWorldMatrix;
                GameObject child = Child(content.transform, f.name, Vector3.zero);
                // The mesh's pose relative to the source root is rebuilt from the matrix:
                // translation column, rotation and lossy scale. Skew in that matrix cannot be
                // carried by a transform.
                child.transform.localPosition = m.GetColumn(3);
                child.transform.localRotation = m.rotation;
                child.transform.localScale = m.lossyScale;
                // The native mesh asset is referenced, not duplicated.
                child.AddComponent<MeshFilter>().sharedMesh = f.sharedMesh;
                MeshRenderer nr = child.AddComponent<MeshRenderer>();
                // Engine and survey cores keep their exact native materials.
                // Everything else uses the shared aged frame/copper palette.
                nr.sharedMaterials = part.Name == "Engine core" ||
                    part.Name == "Survey core" ? r.sharedMaterials :
                    Styled(r.sharedMaterials, part.Tone);
                // Renderers are created even in headless mode so the hierarchy stays the same, but
                // are switched off.
                nr.enabled = !GyroPlugin.Headless;
                nr.shadowCastingMode = r.shadowCastingMode;
                nr.receiveShadows = true;
            }
            return new Fit { Holder = holder, Content = content.transform,
                Bounds = raw, SourceRoot = source.transform };
        }

        /// <summary>
        /// Tinted clones keyed by source material instance and tone; entries are added on first use
        /// and never removed here, so every part sharing a material and tone shares one clone.
        /// </summary>
        private static readonly Dictionary<string, Material>
            Materials = new Dictionary<string, Material>();

        /// <summary>
        /// Returns a parallel array where each non-null material is replaced by a cached tinted
        /// copy; null entries are copied through unchanged.
        /// </summary>
        private static Material[] Styled(Material[] source, string tone)
        {
            Material[] styled = new Material[source.Length];
            for (int i = 0; i < source.Length; i++)
            {
                Material material = source[i];
                if (!material)
                {
                    styled[i] = material;
                    continue;
                }
                // Example key: a material with instance id 1234 in tone Iron maps to "1234:Iron".
                string key = material.GetInstanceID() + ":" + tone;
                if (!Materials.TryGetValue(key, out Material tinted))
                {
                    tinted = new Material(material);
                    tinted.name = "CoreGyro_" + tone + "_" + material.name;
                    // Any tone other than the four named ones, including Frame, gets the dark
                    // default colour.
                    Color color = tone == "Brass" ? new Color(0.64f, 0.39f, 0.17f) :
                        tone == "Leather" ? new Color(0.37f, 0.17f, 0.075f) :
                        tone == "Iron" ? new Color(0.16f, 0.17f, 0.18f) :
                        tone == "Timber" ? new Color(0.85f, 0.65f, 0.39f) :
                        new Color(0.32f, 0.29f, 0.24f);
                    // The colour and the metallic and glossiness values are only set when the
                    // shader exposes those properties; otherwise the clone keeps the source
                    // values.
                    if (tinted.HasProperty("_Color")) tinted.SetColor("_Color", color);
                    if (tone == "Brass" || tone == "Iron")
                    {
                        // Exposed copper and iron stay bright, not muddy,
                        // while retaining all native UV detail.
                        if (tinted.HasProperty("_Metallic")) tinted.SetFloat("_Metallic", 0.8f);
                        if (tinted.HasProperty("_Glossiness")) tinted.SetFloat("_Glossiness", 0.45f);
                    }
                    Materials[key] = tinted;
                }
                styled[i] = tinted;
            }
            return styled;
        }

        /// <summary>
        /// Builds the whole model under root, then passes its moving pivots, seats, light, sound
        /// and wheels to the controller. It throws if the native chair or raft mast pose cannot be
        /// found, after the part copies have already been created.
        /// </summary>
        internal static GameObject Build(GameObject root,
            GyroController controller)
        {
            GameObject body = Child(root.transform, "GyroModel", Vector3.zero);
            GameObject rotor = Child(body.transform, "MainRotor",
                new Vector3(0f, 3.5f, -0.46f));
            // This pivot coincides with the pusher guard ring centre and the pusher blades' root.
            GameObject tailPropeller = Child(body.transform, "RearPropeller",
                new Vector3(0f, 1.8f, -1.85f));
            GameObject stick = Child(body.transform, "PilotControlStick",
                V(ModelSpec.StickPivot));
            // Maps NativePart.Group to the pivot that becomes each copied part's parent.
            Dictionary<string, Transform> groups =
                new Dictionary<string, Transform> { { "Body", body.transform },
                    { "Rotor", rotor.transform }, { "Pusher", tailPropeller.transform },
                    { "Stick", stick.transform } };
            // Index 0 is the pilot chair, index 1 the passenger mast grip, matching the index
            // passed to each Configure call.
            GyroSeat[] seats = new GyroSeat[2];
            List<Transform> rollingMass = new List<Transform>();
            foreach (NativePart part in ModelSpec.Parts())
            {
                Fit fit = Copy(part, groups[part.Group]);
                // Matches "Rear wheel" and "Nose wheel"; the gauge bezels and rotor bearing borrow
                // the same wheel mesh but get no collider because their names lack "wheel".
                if (part.Name.Contains("wheel"))
                {
                    rollingMass.Add(fit.Holder.transform);
                    // Roll as ground support, with a low-friction contact.
                    SphereCollider wheel = fit.Holder.AddComponent<SphereCollider>();
                    // The holder has unit scale, so the radius is in body units. Example: rear
                    // wheels give 0.7 × 0.49 = 0.343 at centre height 0.35, leaving the sphere
                    // bottom about 0.007 above the body origin; the nose wheel gives 0.294 at 0.3.
                    wheel.radius = part.Size.Y * 0.49f;
                    wheel.sharedMaterial = RollingContact();
                }
                // The native chair supplies its own sitting animation and
                // attach point.
                if (part.Name.EndsWith("chair"))
                {
                    // Matches only "Pilot chair" among the table's names.
                    Chair native = GyroPlugin.Native("piece_chair02")
                        .GetComponent<Chair>();
                    if (!native || !native.m_attachPoint)
                    {
                        throw new InvalidOperationException(
                            "Native chair attachment missing.");
                    }
                    Transform attach = Child(fit.Holder.transform, "SeatAttach",
                        Vector3.zero).transform;
                    // The native attach point is expressed in the chair prefab's root space, then
                    // mapped through the content transform, whose local space is that same root
                    // space, so it lands at the matching spot on the rescaled copy.
                    attach.position = fit.Content.TransformPoint(
                        native.transform.InverseTransformPoint(
                            native.m_attachPoint.position));
                    attach.localRotation = Quaternion.identity;
                    // The collider sits on the unit-scale holder, so part.Size gives the same box
                    // as the rescaled visual.
                    fit.Holder.AddComponent<BoxCollider>().size = V(part.Size);
                    seats[0] = fit.Holder.AddComponent<GyroSeat>();
                    seats[0].Configure(0, attach, native.m_attachAnimation);
                }
                // Exact match, so the lid part gets neither a collider nor cargo storage.
                if (part.Name == "Cargo chest body")
                {
                    fit.Holder.AddComponent<BoxCollider>().size = V(part.Size);
                    fit.Holder.AddComponent<GyroCargo>();
                }
            }
            // One box under the deck and rails; per-part colliders exist only for wheels, chair,
            // chest and mast.
            Box(body.transform, "Chassis collider", new Vector3(0, 0.62f, 0),
                new Vector3(1.85f, 0.22f, 2.35f));
            // The mast collider doubles as the passenger seat's interaction target.
            GameObject passengerGrip = Box(body.transform, "Mast collider",
                new Vector3(0, 2.04f, -0.46f), new Vector3(0.24f, 2.88f, 0.24f));
            // Use the native Raft's mast pose. The same grip collider starts
            // the player in that vertical-mast animation.
            Chair raftMast = Array.Find(GyroPlugin.Native("Raft")
                    .GetComponentsInChildren<Chair>(true),
                c => c.m_attachAnimation == "attach_mast");
            // Array.Find returns null when no chair uses the mast animation, which this turns into
            // an exception.
            if (!raftMast || !raftMast.m_attachPoint)
            {
                throw new InvalidOperationException(
                    "Native raft mast grip pose is unavailable.");
            }
            // Turn the raft's mast pose about the grip, keeping the
            // passenger centred on the gyro column.
            Transform passengerAttach = Child(body.transform,
                "PassengerMastAnchor", Vector3.zero).transform;
            Quaternion passengerYaw = Quaternion.Euler(0f, 180f, 0f);
            // Expresses the raft grip point relative to the raft root in the attach point's own
            // rotation frame, then turns it 180 degrees so the offset faces the way the passenger
            // anchor does.
            Vector3 grip = passengerYaw * Quaternion.Inverse(
                    raftMast.m_attachPoint.rotation) *
                (raftMast.m_attachPoint.position -
                    raftMast.transform.position);
            // Only the horizontal offset is kept, added to the mast's z of -0.46; the height is
            // fixed at 0.655 instead of the raft's.
            passengerAttach.localPosition = new Vector3(
                grip.x, 0.655f, -0.46f + grip.z);
            passengerAttach.localRotation = passengerYaw;
            seats[1] = passengerGrip.AddComponent<GyroSeat>();
            seats[1].Configure(1, passengerAttach,
                raftMast.m_attachAnimation);
            List<Light> lights = new List<Light>();
            // In headless mode no light is made, so the controller receives an empty array.
            if (!GyroPlugin.Headless)
            {
                // Survey spotlight; it starts switched off.
                Light light = Child(body.transform, "Survey light emitter",
                    new Vector3(0f, .235f, .10f)).AddComponent<Light>();
                light.transform.localRotation = Quaternion.Euler(45f, 0f, 0f);
                light.type = LightType.Spot;
                light.spotAngle = 70f; light.innerSpotAngle = 45f;
                light.intensity = 12f; light.range = 60f;
                light.color = new Color(1f, .65f, .30f);
                light.renderMode = LightRenderMode.ForcePixel;
                light.shadows = LightShadows.None; light.cullingMask = -1;
                light.renderingLayerMask = -1;
                light.bakingOutput = new LightBakingOutput
                {
                    isBaked = false,
                    lightmapBakeType = LightmapBakeType.Realtime
                };
                // Created switched off; the controller decides when it is lit.
                light.enabled = false;
                lights.Add(light);
            }
            // Stays null in headless mode, and is passed to the controller that way.
            AudioSource source = null;
            if (!GyroPlugin.Headless)
            {
                // Looping rotor sound, silent until the controller raises it.
                source = Child(body.transform, "Rotor sound", new Vector3(0, 1.5f, -0.8f)).AddComponent<AudioSource>();
                source.clip = EngineSound(); source.loop = true; source.playOnAwake = false;
                source.spatialBlend = 1f; source.dopplerLevel = 0.15f; source.minDistance = 3f;
                // Starting at volume zero with playOnAwake off means nothing is heard until the
                // controller plays and raises it.
                source.maxDistance = 50f; source.rolloffMode = AudioRolloffMode.Logarithmic; source.volume = 0f;
            }
            controller.Configure(rotor.transform, tailPropeller.transform, lights.ToArray(), source, seats,
                rollingMass.ToArray(), stick.transform);
            return body;
        }

        /// <summary>
        /// Adds a collider-only child at pos; Build uses its return value to attach the passenger
        /// seat.
        /// </summary>
        private static GameObject Box(Transform parent, string name,
            Vector3 pos, Vector3 size)
        {
            GameObject go = Child(parent, name, pos);
            go.AddComponent<BoxCollider>().size = size;
            return go;
        }

        // A synthesised looping propeller note.
        private static AudioClip EngineSound()
        {
            // Returns the cached clip after the first successful call.
            if (engineClip) return engineClip;
            // Used as both sample rate and sample count, so the clip is one second of mono audio.
            const int rate = 22050;
            float[] data = new float[rate];
            // A fixed seed makes the noise, and so the clip, the same on every run.
            uint state = 31821u;
            float smooth = 0f;
            for (int n = 0; n < rate; n++)
            {
                float t = (float)n / rate;
                // Linear congruential step; uint arithmetic wraps modulo 2^32.
                state = state * 1664525u + 1013904223u;
                // The top 24 bits range 0 to 16777215; dividing by 8388607 and subtracting 1 gives
                // roughly -1 to +1.
                float noise = (state >> 8) / 8388607f - 1f;
                // One-pole low-pass: each sample keeps 94 percent of the previous value, softening
                // the noise.
                smooth = smooth * .94f + noise * .06f;
                // The envelope swings between 0.4 and 1.0 and completes 18 cycles in the
                // one-second clip, ending at the same phase it starts with.
                float amp = .70f + .30f * Mathf.Sin(36f * Mathf.PI * t);
                data[n] = (.23f * Mathf.Sin(301.5929f * t) +
                    .10f * Mathf.Sin(603.1858f * t) + smooth * .14f) * amp;
            }
            // Fade both ends so the loop seam does not click.
            for (int i = 0; i < 180; i++)
            {
                // The first and last 180 samples, about 8 ms each, are scaled linearly, so sample
                // 0 and the last sample are both zero.
                float f = i / 180f; data[i] *= f; data[rate - 1 - i] *= f;
            }
            // Created as non-streaming so the samples can be written once below.
            engineClip = AudioClip.Create("CoreGyro_RotorLoop", rate, 1, rate, false);
            // SetData is looked up by reflection; a missing overload throws before any data is
            // written, leaving the cached clip created but silent.
            MethodInfo setData = typeof(AudioClip).GetMethod("SetData",
                new Type[] { typeof(float[]), typeof(int) });
            if (setData == null)
            {
                throw new MissingMethodException("AudioClip.SetData(float[], int)");
            }
            setData.Invoke(engineClip, new object[] { data, 0 });
            return engineClip;
        }
    }
}
