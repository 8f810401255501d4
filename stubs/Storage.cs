// STAND-IN for Microsoft.Xna.Framework.Storage (XNA 3.1), which MonoGame 3.8 lacks. A working
// replacement: the storage device is a folder, GAME_STORAGE_DIR (default: <user data folder>/SavedGames,
// from Environment.SpecialFolder.LocalApplicationData); OpenContainer(title) gives <folder>/<title>.
// With GAME_STORAGE_DEVICE=none the device selector (Guide) chooses no device.
using System;
using System.IO;

namespace Microsoft.Xna.Framework.Storage
{
    /// <summary>The folder device; always connected.</summary>
    public class StorageDevice
    {
        private string mFolder;

        public StorageDevice()
        {
            mFolder = Environment.GetEnvironmentVariable("GAME_STORAGE_DIR");
            if (string.IsNullOrEmpty(mFolder)) {
                mFolder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SavedGames");
            }
        }

        public bool IsConnected { get { return true; } }

        /// <summary>The container folder &lt;device folder&gt;/&lt;title&gt;, created if missing.</summary>
        public StorageContainer OpenContainer(string titleName)
        {
            return new StorageContainer(Directory.CreateDirectory(System.IO.Path.Combine(mFolder, titleName)).FullName);
        }
    }

    /// <summary>An open container: a folder that files are written to directly.</summary>
    public class StorageContainer : IDisposable
    {
        public StorageContainer(string path) { Path = path; }

        public string Path { get; private set; }

        /// <summary>The folder the game is installed in.</summary>
        public static string TitleLocation { get { return AppContext.BaseDirectory; } }

        /// <summary>Files are written straight to the folder, so there is nothing to commit.</summary>
        public void Dispose() { }
    }
}
