/*
 * Exercises PropsGenerator against a small generated landscape. Each test builds the same scene
 * and prop group through Setup, calls GenerateProps or ClearProps, then inspects the children of
 * the "Props" object and PropCount. Placement is checked by casting rays down onto the ground and
 * comparing each prop's position, scale, rotation and renderer bounds with the group's settings.
 * Setup runs play mode until the landscape is generated, because the assertions raycast against
 * the generated ground; passing generate false clears it again to test the empty case.
 */
using System.Collections.Generic;
using System.Linq;
using UltimateDestructibleLandscape;
using UnityEngine;
using Xunit;

namespace UltimateDestructibleLandscape.Tests
{
    public class PropsTests
    {
        /// <summary>
        /// Returns a played scene with group 0 set up for one prefab; the prefab's single triangle
        /// has its lowest vertex at y = 1, so its bottom is offset from its pivot and the grounding
        /// check can tell a bounds-based placement from a pivot-based one.
        /// </summary>
        private static (TestScene scene, PropsGenerator props, PropGroup group) Setup(bool generate = true)
        {
            var scene = new TestScene(2, 2, 12, 16f);
            var props = scene.Root.AddComponent<PropsGenerator>();
            var rock = new GameObject("Rock");
            rock.AddComponent<MeshFilter>().sharedMesh = new Mesh
            {
                vertices = new[] { new Vector3(0f, 1f, 0f), new Vector3(1f, 3f, 0f), new Vector3(0f, 3f, 1f) },
                triangles = new[] { 0, 1, 2 }
            };
            rock.AddComponent<MeshRenderer>();
            // The Leaf child lets the tests check that each placed copy keeps the prefab's
            // hierarchy, giving two transforms per instance.
            new GameObject("Leaf").transform.SetParent(rock.transform, false);
            rock.transform.position = new Vector3(0f, -500f, 0f);
            PropGroup group = props.groups[0];
            group.prefabs.Add(rock);
            group.count = 10;
            group.flatGroundOnly = false;
            group.minSurfaceNormalY = 0.8f;
            group.scaleMin = 0.5f;
            group.scaleMax = 2f;
            group.groundSink = 0.25f;
            scene.Play();
            // Clearing after Play leaves the generator configured but with no landscape, which the
            // warning test relies on.
            if (!generate) scene.Generator.Clear();
            return (scene, props, group);
        }

        /// <summary>
        /// Lists the children of the Props container, skipping any whose GameObject compares equal
        /// to null, as destroyed objects do.
        /// </summary>
        private static List<Transform> Placed(PropsGenerator props) =>
            props.transform.Find("Props").Cast<Transform>().Where(t => t.gameObject != null).ToList();

        [Fact]
        public void GeneratePropsPlacesGroundedScaledPropsThatAReseedRepeatsAndClearRemoves()
        {
            var (_, props, group) = Setup();
            props.GenerateProps();
            List<Transform> placed = Placed(props);
            // Fewer props than count is allowed, so the check is only that between 1 and 10 were
            // placed.
            Assert.InRange(placed.Count, 1, group.count);
            foreach (Transform t in placed)
            {
                Assert.Equal(2, t.gameObject.GetComponentsInChildren<Transform>().Length);
                Assert.InRange(t.localScale.x, 0.5f, 2f);
                Assert.True(Physics.Raycast(new Vector3(t.position.x, 200f, t.position.z), Vector3.down, out RaycastHit ground, 400f));
                // The ground under each prop must meet minSurfaceNormalY of 0.8, with 1e-4 slack
                // for float rounding.
                Assert.True(ground.normal.y >= 0.8f - 1e-4f);
                float baseY = t.GetComponent<MeshRenderer>().bounds.min.y;
                // The bottom of the renderer bounds must equal the hit point minus groundSink; for
                // example, ground at y = 3.0 gives a base at 2.75, to three decimals.
                Assert.Equal(ground.point.y - 0.25f, baseY, 3);
            }
            Vector3[] first = placed.Select(t => t.position).ToArray();

            // Generating again must reproduce exactly the same positions, and PropCount must match
            // the first set, so the old props are replaced rather than added to.
            props.GenerateProps();
            UnityHost.Step();
            Assert.Equal(first, Placed(props).Select(t => t.position).ToArray());
            Assert.Equal(first.Length, props.PropCount);

            props.ClearProps();
            UnityHost.Step();
            Assert.Equal(0, props.PropCount);
        }

        [Fact]
        public void PropsKeepTheirSpacingAndFlatGroundOnlyStandsThemUpright()
        {
            var (_, props, group) = Setup();
            group.minSpacing = 4f;
            group.flatGroundOnly = true;
            group.flatMaxHeightDiff = 0.3f;
            group.alignToSurfaceNormal = true;
            props.GenerateProps();
            List<Transform> placed = Placed(props);
            Assert.NotEmpty(placed);
            foreach (Transform a in placed)
            {
                // Even with alignToSurfaceNormal on, flatGroundOnly must leave each prop's up axis
                // vertical to four decimals.
                Assert.Equal(1f, (a.rotation * Vector3.up).y, 4);
                foreach (Transform b in placed.Where(b => b != a))
                {
                    // Spacing is measured in the XZ plane only, so differences in height don't
                    // count towards the 4 units.
                    Assert.True(new Vector2(a.position.x - b.position.x, a.position.z - b.position.z).magnitude >= 4f);
                }
            }
        }

        [Fact]
        public void SteepOnlyGroundOrNoLandscapePlacesNothing()
        {
            var (_, props, group) = Setup(generate: false);
            props.GenerateProps();
            // Without a landscape, GenerateProps only logs this warning and places nothing.
            Assert.Contains(Debug.Logs, l => l.type == LogType.Warning && l.message.StartsWith("PropsGenerator: generate the landscape first"));
            Assert.Equal(0, props.PropCount);

            var (_, steep, steepGroup) = Setup();
            // No unit normal has a y above 1, so 1.01 rejects every surface.
            steepGroup.minSurfaceNormalY = 1.01f;
            steep.GenerateProps();
            Assert.Equal(0, steep.PropCount);
        }
    }
}
