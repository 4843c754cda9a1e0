using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
namespace FPVRacer.AssetEditor
{
    /// <summary>
    /// "Eigene Materialien": Bilddateien (PNG/JPG) aus dem Ordner
    /// "CustomMaterials" unter persistentDataPath. Die Ids haben die Form
    /// "custom:&lt;Dateiname&gt;".
    /// </summary>
    public static class WorkbenchCustomMaterials
    {
        public const string IdPrefix = "custom:";
        static readonly string[] AllowedExt = { ".png", ".jpg", ".jpeg" };

        static readonly Dictionary<string, Texture2D> cache =
            new Dictionary<string, Texture2D>();

        public static string Dir =>
            Path.Combine(Application.persistentDataPath, "CustomMaterials");

        public static bool IsCustomId(string textureId) =>
            !string.IsNullOrEmpty(textureId) && textureId.StartsWith(IdPrefix, StringComparison.Ordinal);

        public static string IdFor(string fileName) => IdPrefix + fileName;

        public static string FileNameFor(string id) =>
            IsCustomId(id) ? id.Substring(IdPrefix.Length) : null;

        /// <summary>Anzeigename: Dateiname ohne Endung; bei anderen Ids
        /// die Id selbst.</summary>
        public static string DisplayName(string id)
        {
            string f = FileNameFor(id);
            return f != null ? Path.GetFileNameWithoutExtension(f) : id;
        }

        static List<string> fileNames;

        public static IReadOnlyList<string> Files
        {
            get { if (fileNames == null) Scan(); return fileNames; }
        }

        public static void Refresh()
        {
            // Destroy and clear the cached textures before rescanning, so their memory is freed
            // and files replaced on disk are decoded again on their next lookup.
            foreach (Texture2D tex in cache.Values) UnityEngine.Object.Destroy(tex);
            cache.Clear();
            Scan();
        }

        static void Scan()
        {
            // A missing folder leaves an empty list rather than null, so Files does not scan again
            // on every access.
            fileNames = new List<string>();
            string d = Dir;
            if (!Directory.Exists(d)) return;
            foreach (string path in Directory.GetFiles(d))
            {
                string ext = Path.GetExtension(path).ToLowerInvariant();
                // The extension was lowercased first, so ".PNG" and ".Jpg" are accepted too.
                if (Array.IndexOf(AllowedExt, ext) < 0) continue;
                fileNames.Add(Path.GetFileName(path));
            }
            // Sorting ignores case, giving a stable order for display regardless of the
            // directory's own listing order.
            fileNames.Sort(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Lädt die PNG/JPG in eine Texture2D mit Mipmaps
        /// (Cache pro Datei). Wrap-Mode Repeat.</summary>
        public static Texture2D TryGetTexture(string textureId)
        {
            string fileName = FileNameFor(textureId);
            if (fileName == null) return null;
            // A cached texture that Unity has destroyed compares equal to null, so it is reloaded
            // instead of returned.
            if (cache.TryGetValue(fileName, out Texture2D hit) && hit != null) return hit;

            string path = Path.Combine(Dir, fileName);
            if (!File.Exists(path)) return null;

            try
            {
                byte[] bytes = File.ReadAllBytes(path);
                // The 2x2 size is only a placeholder; LoadImage resizes the texture to the image.
                // The last argument requests mipmaps.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                // Destroy the empty texture on a decode failure so it is not left behind
                // unreferenced.
                if (!tex.LoadImage(bytes)) { UnityEngine.Object.Destroy(tex); return null; }
                tex.wrapMode = TextureWrapMode.Repeat;
                // The cache key is the file name without the prefix, so "custom:a.png" and the
                // file "a.png" share one entry.
                cache[fileName] = tex;
                return tex;
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("[FPV Racer] Eigenes Material konnte nicht geladen werden: " + path + " — " + e.Message);
                return null;
            }
        }

        /// <summary>Öffnet den Ordner (legt ihn bei Bedarf an).</summary>
        public static void OpenFolder()
        {
            // Create the folder first so the open call never points at a path that does not exist.
            Directory.CreateDirectory(Dir);
            UnityEngine.Application.OpenURL("file:///" + Dir.Replace('\\', '/'));
        }
    }
}
