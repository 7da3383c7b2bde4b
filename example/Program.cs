// The host's part: does what Unity and a user's scene do with these scripts, through the stand-in for Unity.
// Outside play mode it sets the landscape up as the Inspector would and generates the caves; then it presses
// Play, digs and fills as a player's script would, scatters props, lets grass and auto-save run, and quits.
// Run it twice: the second run restores the saved digging on Start. `--webgl` runs the WebGL (async) path.
using System;
using System.IO;
using System.Linq;
using UltimateDestructibleLandscape;
using UnityEngine;

/// <summary>
/// Runs every step on one thread and in order: each stage reads state the one before it left.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Returns 0 whatever happens; the error count is only printed at the end.
    /// </summary>
    private static int Main(string[] args)
    {
        bool webgl = args.Contains("--webgl");
        // The folder name differs per mode, so a WebGL run and a default run each keep their own
        // save and never restore each other's digging.
        Application.persistentDataPath = Path.Combine(Path.GetTempPath(), "udl-example" + (webgl ? "-webgl" : ""));

        // ---- Edit mode: the scene as a user sets it up in the editor.
        var landscapeObject = new GameObject("Landscape");
        var land = landscapeObject.AddComponent<FPSUltimateDestructibleLandscape>();
        var caves = landscapeObject.AddComponent<CavesGenerator>();
        var props = landscapeObject.AddComponent<PropsGenerator>();
        var grass = landscapeObject.AddComponent<LandscapeGpuGrass>();

        var terrainMaterial = new Material(UnityHost.LoadShader("Terrain"));
        landscapeObject.GetComponent<NoiseDensityGenerator>().densityShader = UnityHost.LoadComputeShader("NoiseDensity");
        MarchingCubesMeshGenerator generator = land.MeshGenerator;
        // SetField writes a serialized field by name, as an Inspector edit would, because these
        // fields are private.
        UnityHost.SetField(generator, "marchingCubesShader", UnityHost.LoadComputeShader("MarchingCubes"));
        UnityHost.SetField(generator, "material", terrainMaterial);
        // A grid of 3·2·3 = 18 cells, each 16 units wide and sampled at 16 points per axis.
        UnityHost.SetField(generator, "numChunks", new Vector3Int(3, 2, 3));
        UnityHost.SetField(generator, "numPointsPerAxis", 16);
        UnityHost.SetField(generator, "boundsSize", 16f);
        UnityHost.SetField(generator, "showBoundsGizmo", true);
        UnityHost.SetField(land.Deformer, "deformShader", UnityHost.LoadComputeShader("LandscapeDeform"));
        land.ColorRamp.material = terrainMaterial;
        land.ColorRamp.mode = LandscapeColoringMode.HeightGradient;
        UnityHost.SetField(grass, "scatterCompute", UnityHost.LoadComputeShader("GrassScatter"));
        UnityHost.SetField(grass, "grassShader", UnityHost.LoadShader("Grass"));

        // Placeholder art: a 1 m box standing on its base.
        var rock = new GameObject("Rock");
        rock.AddComponent<MeshFilter>().sharedMesh = BoxMesh();
        rock.AddComponent<MeshRenderer>().sharedMaterial = terrainMaterial;
        // Placed 1000 m down, out of reach of the test rays below, which start at y 100 and reach
        // only to y -100.
        rock.transform.position = new Vector3(0f, -1000f, 0f);
        props.groups[0].prefabs.Add(rock);
        props.groups[0].count = 12;
        props.groups[0].flatGroundOnly = false;

        var cameraObject = new GameObject("Main Camera") { tag = "MainCamera" };
        cameraObject.AddComponent<Camera>();
        cameraObject.transform.position = new Vector3(0f, 18f, -28f);
        cameraObject.transform.rotation = Quaternion.Euler(30f, 0f, 0f);

        caves.totalCaves = 3;
        caves.minSeparation = 8f;
        caves.edgeMargin = 4f;
        // A fixed seed repeats the cave paths, since every random draw the digger makes comes from
        // UnityEngine.Random.
        caves.randomSeed = 7;
        caves.GenerateCaves();
        Console.WriteLine($"Caves: {caves.CaveCount} operations baked");
        UnityHost.DrawGizmos(landscapeObject);
        Console.WriteLine($"Gizmos: {Gizmos.Draws.Count} drawn (chunk grid and cave start points)");

        // ---- Play mode.
        if (webgl) Application.platform = RuntimePlatform.WebGLPlayer;
        UnityHost.EnterPlayMode();
        UnityHost.Step();
        Console.WriteLine($"Start: {land.Deformer.OperationCount} saved digging operations restored");
        // Generation may take several frames on the async path, so this waits, up to StepUntil's
        // frame cap, before any ray relies on colliders.
        StepUntil(() => generator.IsGenerated);
        // Each chunk's triangle count is its submesh 0 index count divided by 3.
        Console.WriteLine($"Landscape: {generator.ActiveChunks.Count} chunks, {generator.ActiveChunks.Sum(c => c.Mesh.GetIndexCount(0) / 3)} triangles");

        var ray = new Ray(cameraObject.transform.position, cameraObject.transform.forward);
        // ~0 is a mask with every layer set.
        bool struck = land.DigAlongRay(ray, 200f, -1f, ~0, out RaycastHit hit);
        Console.WriteLine(struck ? $"DigAlongRay: dug at {hit.point}" : "DigAlongRay: missed");

        var top = new Vector3(4f, 100f, 4f);
        if (Physics.Raycast(top, Vector3.down, out RaycastHit ground, 200f))
        {
            land.Dig(ground.point, 3f);
            // On the sync path AddOperation rebuilds the chunks at once, so this returns
            // immediately. On the async path the deformer's Update queues the cells and MeshReady
            // clears the flag, and only then does the next ray see the new collider.
            StepUntil(() => !land.Deformer.HasPendingMeshRebuilds);
            bool after = Physics.Raycast(top, Vector3.down, out RaycastHit dug, 200f);
            Console.WriteLine($"Dig at {ground.point}: ground now {(after ? dug.point.y.ToString("F2") : "gone")} (was {ground.point.y:F2})");
            // Fills a 2 m sphere centred 2 m above the original hit point, inside the dug hole.
            land.Fill(ground.point + Vector3.up * 2f, 2f);
            StepUntil(() => !land.Deformer.HasPendingMeshRebuilds);
            Physics.Raycast(top, Vector3.down, out RaycastHit filled, 200f);
            Console.WriteLine($"Fill: ground now {filled.point.y:F2}");
        }

        props.GenerateProps();
        Console.WriteLine($"Props: {props.PropCount} placed");

        // Runs 120 frames; Graphics.Draws reflects only the last of them.
        UnityHost.Step(120);
        Console.WriteLine($"Grass: {Graphics.Draws.Count} chunk draws this frame, {Graphics.Draws.Sum(d => d.count)} blades");
        string savePath = LandscapeDestructionStore.GetSavePath(land.SaveId);
        LandscapeDestructionStore.TryLoad(land.SaveId, out var saved);
        Console.WriteLine($"Save: {savePath} holds {saved.Count} operations");

        UnityHost.Quit();
        Console.WriteLine($"Errors logged: {Debug.Logs.Count(l => l.type == LogType.Error || l.type == LogType.Exception)}");
        return 0;
    }

    private static void StepUntil(Func<bool> done)
    {
        // Stops after 2000 frames even if the condition never holds, and gives the caller no sign
        // of which way it ended.
        for (int frame = 0; frame < 2000 && !done(); frame++)
        {
            UnityHost.Step();
        }
    }

    private static Mesh BoxMesh()
    {
        var vertices = new Vector3[8];
        for (int i = 0; i < 8; i++)
        {
            // Bit 0 of i picks x, bit 1 picks y and bit 2 picks z. x and z span -0.5 to 0.5 and y
            // spans 0 to 1, so the base sits on the origin. For example, i = 5 (binary 101) gives
            // (0.5, 0, 0.5).
            vertices[i] = new Vector3((i & 1) - 0.5f, (i >> 1) & 1, ((i >> 2) & 1) - 0.5f);
        }
        var mesh = new Mesh { name = "Box", vertices = vertices };
        // 36 indices make 12 triangles, two per face, over the 8 shared corners.
        mesh.triangles = new[] { 0, 1, 3, 0, 3, 2, 4, 6, 7, 4, 7, 5, 0, 4, 5, 0, 5, 1, 2, 3, 7, 2, 7, 6, 0, 2, 6, 0, 6, 4, 1, 5, 7, 1, 7, 3 };
        // With only 8 shared corners, each vertex normal averages the faces that meet there, so
        // the box shades smoothly instead of with flat faces.
        mesh.RecalculateNormals();
        return mesh;
    }
}
