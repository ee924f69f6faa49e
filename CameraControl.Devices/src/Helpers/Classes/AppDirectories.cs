using System;
using System.IO;

namespace Helpers.Classes
{
    public static class AppDirectories
    {
        /// <summary>The program's folder for files still being written; made when first asked for.</summary>
        public static string Temp
        {
            get { return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "CameraControl")).FullName; }
        }

        /// <summary>The default folder for pictures and recordings, under My Pictures; made when first asked for.</summary>
        public static string Images
        {
            get { return Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "CameraControl")).FullName; }
        }
    }
}
