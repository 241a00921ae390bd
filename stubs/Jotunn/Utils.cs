// Stand-in for Jotunn.Utils: the network compatibility attribute, configuration sync event args and the image loader.
using System;
using UnityEngine;

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod = 2 }
    public enum VersionStrictness { Minor = 2 }

    /// <summary>Declares which side must have the mod and how closely versions must match; read by a joining peer (no network here).</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) { }
    }

    public class ConfigurationSynchronizationEventArgs : EventArgs { }

    public static class AssetUtils
    {
        static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        /// <summary>
        /// Loads a PNG into the texture: its size is read from the IHDR chunk and the texture takes it (pixels are not
        /// decoded: nothing is drawn). False for data that is not a PNG.
        /// </summary>
        public static bool LoadImage(Texture2D texture, byte[] data)
        {
            if (texture == null || data == null || data.Length < 24) return false;
            for (int i = 0; i < PngSignature.Length; i++) if (data[i] != PngSignature[i]) return false;
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            int width = BigEndian(data, 16), height = BigEndian(data, 20);
            if (width <= 0 || height <= 0) return false;
            texture.Reinitialize(width, height);
            return true;
        }

        static int BigEndian(byte[] b, int at) => b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3];
    }
}
