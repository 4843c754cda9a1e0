using System.IO;

using UnityEngine;

namespace FPVRacer.Physics
{
    public static class RuntimeConfigPath
    {
        public static string Resolve(string path)
        {
            // Paths are left as they are in the editor and when rooted; in a player, relative
            // paths are resolved against the folder that holds the data folder.
            if (Application.isEditor || Path.IsPathRooted(path)) return path;
            return Path.Combine(Path.GetDirectoryName(Application.dataPath), path);
        }
    }
}
