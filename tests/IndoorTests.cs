/*
 * Checks the indoor factor the plugin derives from board geometry. Each test lays a floor and, as
 * needed, a roof, wall or small cover tiles into a PhysicsEngine, aims the camera, runs frames,
 * and reads the factor back from the grading material's _IndoorDarken float. Room enters a board
 * only on its first call, Tile gives every tile one shared shader state, and Indoor rescales the
 * shader value so targets read as factors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bouncyrock.Physics;
using DataModel;
using UnityEngine;
using Xunit;

namespace TSCustomLut.Tests
{
    public sealed class IndoorTests : HostTest
    {
        /// <summary>
        /// Every tile is placed with this one state, hidden by nothing; the hidden-roof theory
        /// builds its own state instead.
        /// </summary>
        private static readonly ShaderState Visible = new ShaderState { DropDirectionIsIn = true };

        [Fact]
        public void UnderARoofTheBadgeSaysIndoorsAndTheGradeDarkensAndInTheOpenItDoesNot()
        {
            Room(roof: true);
            LoadPlugin();
            // From 1.5 up and 1.5 back, looking down at 45 degrees, the view ray meets the floor
            // at the origin, inside the 20 by 20 room.
            Look(new Vector3(0f, 1.5f, -1.5f), new Vector3(0f, -1f, 1f));
            Tap(KeyCode.F4);
            Frames(60);

            Assert.NotNull(Engine.Find("Indoors"));
            Assert.InRange(Indoor(), 0.65f, 0.72f);

            // Forty units back the ray lands near z -40, on board mat beyond the tiles that span
            // -10 to 10, so nothing covers it.
            Look(new Vector3(0f, 1.5f, -41.5f), new Vector3(0f, -1f, 1f));
            Frames(120);
            Assert.NotNull(Engine.Find("Outdoors"));
            Assert.Equal(0f, Grading().GetFloat(Shader.PropertyToID("_IndoorDarken")));
        }

        [Fact]
        public void ACycleTakesFourFramesAndWaitsLongerWhenNothingMoves()
        {
            Room(roof: true);
            LoadPlugin();
            Look(new Vector3(0f, 1.5f, -1.5f), new Vector3(0f, -1f, 1f));
            List<float> seen = Track(4, 0.1f);
            // At 0.1 s per frame the first three readings stay 0 and the fourth is the first to
            // rise, so one cycle spans four frames.
            Assert.Equal(new[] { 0f, 0f, 0f }, seen.Take(3));
            Assert.True(seen[3] > 0f);

            Room(roof: false);
            // With the roof gone and the camera still, the factor's direction first changes at
            // index 10, later than the index 3 seen when the camera nudges each frame.
            Assert.Equal(10, Turn(Track(12, 0.1f)));

            Room(roof: true);
            Assert.Equal(3, Turn(Track(6, 0.1f, move: true)));
        }

        [Theory]
        [InlineData("centre", 0.409f, "Partial")]
        [InlineData("three sides", 0.51f, "Partial")]
        [InlineData("two sides", 0f, "Outdoors")]
        public void TheCentreOrThreeSidesMustBeCovered(string covered, float target, string badge)
        {
            PhysicsEngine physics = Room(roof: false);
            var probes = new Dictionary<string, Vector3[]>
            {
                ["centre"] = new[] { new Vector3(0f, 0f, 0f) },
                ["three sides"] = new[] { new Vector3(0.7f, 0f, 0f), new Vector3(-0.7f, 0f, 0f), new Vector3(0f, 0f, 0.7f) },
                ["two sides"] = new[] { new Vector3(0.7f, 0f, 0f), new Vector3(-0.7f, 0f, 0f) },
            };
            // Every case also gets a cover tile over the camera's own x and z, so only the tiles
            // around the hit point at the origin differ.
            foreach (Vector3 p in probes[covered].Append(new Vector3(0f, 0f, -1.5f)))
            {
                // Small 0.4 wide tiles at roof height, 0.7 to the left, right and far side of the
                // hit point.
                Tile(physics, new Vector3(p.x, 3.25f, p.z), new Vector3(0.4f, 0.5f, 0.4f));
            }

            LoadPlugin();
            Look(new Vector3(0f, 1.5f, -1.5f), new Vector3(0f, -1f, 1f));
            Tap(KeyCode.F4);
            Frames(180);

            Assert.Equal(target, Indoor(), 2);
            Assert.NotNull(Engine.Find(badge));
        }

        [Theory]
        [InlineData("visible", 0f)]
        [InlineData("hide cube", 0.72f)]
        [InlineData("cut volume", 0.72f)]
        [InlineData("shader state", 0.72f)]
        public void AHiddenRoofSeenFromAboveStillCounts(string hiddenBy, float target)
        {
            PhysicsEngine physics = Room(roof: false);
            var roof = new Bounds(new Vector3(0f, 3.25f, 0f), new Vector3(20f, 0.5f, 20f));
            // Only the shader-state case sets ExplicitlyHidden; the other two hide the roof from
            // outside it.
            physics.PhysicsWorld.AddPlaceable(roof, "Tile", new ShaderState { DropDirectionIsIn = true, ExplicitlyHidden = hiddenBy == "shader state" });
            if (hiddenBy == "hide cube")
            {
                Shader.SetGlobalVector(GlobalShaderData.ID_HideCubeBoundsSize, new Vector4(20f, 1f, 20f, 0f));
                Shader.SetGlobalVector(GlobalShaderData.ID_HideCubeBoundsCenter, new Vector4(0f, 3.25f, 0f, 0f));
            }
            else if (hiddenBy == "cut volume")
            {
                CameraController.Instance.Cut = new CutVolume { Active = true, Bounds = new Bounds(new Vector3(0f, 3.25f, 0f), new Vector3(20f, 1f, 20f)) };
            }

            LoadPlugin();
            // From y 10 the view ray reaches the roof top at y 3.5 before the floor, so a visible
            // roof is the surface hit and reads 0.
            Look(new Vector3(0f, 10f, -3f), new Vector3(0f, -10f, 3f));
            Frames(180);

            Assert.Equal(target, Indoor(), 2);
        }

        [Theory]
        [InlineData(0f, 1f, 0.2f, 0.72f)]
        [InlineData(0f, 0f, 1f, 0.72f)]
        [InlineData(0f, 1f, 0f, 0f)]
        public void CeilingAndWallHitsResolveToTheFloorAndNoSurfaceGivesNothing(float x, float y, float z, float target)
        {
            PhysicsEngine physics = Room(roof: true);
            // A wall spanning y 0 to 3 across the room at z 3 to 3.5, for the forward look (0, 0,
            // 1) to hit.
            Tile(physics, new Vector3(0f, 1.5f, 3.25f), new Vector3(20f, 3f, 0.5f));
            LoadPlugin();
            // Inside the room for the hit cases; at z -40, outside every tile, for the straight-up
            // look that meets no surface.
            Look(target > 0f ? new Vector3(0f, 1.5f, 0f) : new Vector3(0f, 1.5f, -40f), new Vector3(x, y, z));
            Frames(180);

            Assert.Equal(target, Indoor(), 2);
        }

        [Fact]
        public void ABoardChangeDropsTheIndoorFactorAtOnce()
        {
            Room(roof: true);
            LoadPlugin();
            Look(new Vector3(0f, 1.5f, -1.5f), new Vector3(0f, -1f, 1f));
            Frames(60);
            Assert.True(Indoor() > 0.6f);

            // Another board must zero the factor after a single frame rather than letting it fade.
            BoardSessionManager.Instance.EnterBoard(Guid.NewGuid());
            Frames(1);
            Assert.Equal(0f, Indoor());
        }

        /// <summary>A board with a floor tile whose top is at y 0, under a roof tile from y 3 if asked.</summary>
        private PhysicsEngine Room(bool roof)
        {
            // Only the first call enters a board and makes the camera rig, so later calls in one
            // test stay on the same board.
            if (Camera == null)
            {
                EnterBoard();
            }

            PhysicsEngine physics = PhysicsEngine.CreateDefault();
            physics.PhysicsWorld.AddBox(new Bounds(new Vector3(0f, -0.5f, 0f), new Vector3(100f, 1f, 100f)), "Board Mat");
            Tile(physics, new Vector3(0f, -0.25f, 0f), new Vector3(20f, 0.5f, 20f));
            if (roof)
            {
                Tile(physics, new Vector3(0f, 3.25f, 0f), new Vector3(20f, 0.5f, 20f));
            }

            return physics;
        }

        private static void Tile(PhysicsEngine physics, Vector3 center, Vector3 size) =>
            physics.PhysicsWorld.AddPlaceable(new Bounds(center, size), "Tile", Visible);

        private void Look(Vector3 position, Vector3 forward)
        {
            Camera.transform.position = position;
            Camera.transform.forward = forward;
        }

        /// <summary>The indoor factor per frame; moving nudges the camera 0.05 each frame.</summary>
        private List<float> Track(int frames, float deltaTime, bool move = false)
        {
            var seen = new List<float>();
            for (int i = 0; i < frames; i++)
            {
                if (move)
                {
                    Camera.transform.position += new Vector3(0.05f, 0f, 0f);
                }

                Engine.Frame(deltaTime);
                seen.Add(Indoor());
            }

            return seen;
        }

        /// <summary>The first frame at which the factor turns from rising to falling or back.</summary>
        private static int Turn(List<float> seen) =>
            Enumerable.Range(2, seen.Count - 2).First(i => Math.Sign(seen[i] - seen[i - 1]) != Math.Sign(seen[1] - seen[0]));

        /// <summary>
        /// A darken of 0.54 divided by 0.75 reads as 0.72, the full indoor target used above.
        /// </summary>
        private static float Indoor() => Grading().GetFloat(Shader.PropertyToID("_IndoorDarken")) / 0.75f;
    }
}
