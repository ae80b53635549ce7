/*
 * Gives the path of this application's folder under the current user's local application data
 * directory, creating that folder if it does not exist.
 */
using System;
using System.IO;

namespace Obvilin.RemoteStatus.Client
{
    public static class LocalAppDataFolder
    {

        #region Folders and files

        private const string obvilinRemoteStatusFolder = "Obvilin.RemoteStatus";

        public static string FolderPath
        {
            get
            {
                // Each read of this property checks the file system again and recreates the folder
                // if it has been removed.
                return GetPathCreatingIfNecessary();
            }
        }

        #endregion

        private static string GetPathCreatingIfNecessary()
        {
            var baseDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);

            var path = Path.Combine(baseDir, obvilinRemoteStatusFolder);
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            return path;
        }
    }
}
