/*
 * Keeps each landscape's list of deform operations in its own JSON file under the app's persistent
 * data folder, with the file named from the landscape id. Save wraps the operations and the id in
 * a data object and writes it, TryLoad reads it back, and Delete removes the file. All three catch
 * file and parse errors and log them instead of throwing, so callers only ever see a bool or
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace UltimateDestructibleLandscape
{
    /// <summary>
    /// Serialized with JsonUtility, so only its public fields of supported types reach the file.
    /// </summary>
    [Serializable]
    public sealed class LandscapeDestructionData
    {
        public string landscapeId;
        public int version = 1;
        public List<LandscapeDeformOperation> operations = new List<LandscapeDeformOperation>();
    }

    public static class LandscapeDestructionStore
    {
        private const string FolderName = "UltimateDestructibleLandscape";

        public static string GetSavePath(string landscapeId)
        {
            // Example: id "a/b" gives persistentDataPath/UltimateDestructibleLandscape/a_b.json,
            // because Sanitize turns each invalid file-name character into an underscore.
            return Path.Combine(Path.Combine(Application.persistentDataPath, FolderName), Sanitize(landscapeId) + ".json");
        }

        public static bool Exists(string landscapeId)
        {
            return File.Exists(GetSavePath(landscapeId));
        }

        public static void Save(string landscapeId, IReadOnlyList<LandscapeDeformOperation> operations)
        {
            try
            {
                var data = new LandscapeDestructionData { landscapeId = landscapeId };
                if (operations != null)
                    data.operations.AddRange(operations);

                var path = GetSavePath(landscapeId);
                // The folder is created first because writing the file does not create missing
                // directories; a folder that already exists is left as it is.
                Directory.CreateDirectory(Path.GetDirectoryName(path) ?? string.Empty);
                File.WriteAllText(path, JsonUtility.ToJson(data));
            }
            catch (Exception exception)
            {
                Debug.LogError($"LandscapeDestructionStore: failed to save '{landscapeId}': {exception.Message}");
            }
        }

        public static bool TryLoad(string landscapeId, out List<LandscapeDeformOperation> operations)
        {
            // Assigned before any check, so the out list is never null on any return path,
            // including a false return.
            operations = new List<LandscapeDeformOperation>();
            var path = GetSavePath(landscapeId);
            if (!File.Exists(path))
                return false;

            try
            {
                var json = File.ReadAllText(path);
                var data = JsonUtility.FromJson<LandscapeDestructionData>(json);
                // A file that parses to null, or that has no operations list, still counts as
                // loaded and gives an empty list.
                if (data?.operations != null)
                    operations = data.operations;
                return true;
            }
            catch (Exception exception)
            {
                Debug.LogError($"LandscapeDestructionStore: failed to load '{landscapeId}': {exception.Message}");
                return false;
            }
        }

        public static void Delete(string landscapeId)
        {
            try
            {
                var path = GetSavePath(landscapeId);
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception exception)
            {
                Debug.LogError($"LandscapeDestructionStore: failed to delete '{landscapeId}': {exception.Message}");
            }
        }

        private static string Sanitize(string id)
        {
            // Null and empty ids all share the file name "landscape".
            if (string.IsNullOrEmpty(id))
                return "landscape";

            var sb = new StringBuilder(id.Length);
            foreach (var c in id)
                sb.Append(Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0 ? '_' : c);
            return sb.ToString();
        }
    }
}
