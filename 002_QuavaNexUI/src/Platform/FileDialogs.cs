/*
 * The open and save dialogs. Each goes through the desktop's own file dialog (HostDesktop.
 * FileDialog here) and returns null when the user cancels. PickImage reads the chosen file whole
 * and leaves every check of its size and type to the caller; SavePath only names the file to
 * write, adding the extension when the typed name has none, and SaveText writes the text there in
 * UTF-8 with a byte-order mark, so that Excel reads the rupee sign.
 */
using System.IO;
using System.Text;
using QuavaNex.Core;

namespace QuavaNex.Platform
{
    /// <summary>The desktop's file dialogs.</summary>
    public static class FileDialogs
    {
        /// <summary>Asks for a PNG or JPG file and reads it, or null when cancelled. Mime is the
        /// type the bytes show, or null when they are neither.</summary>
        public static ImageData PickImage(string title)
        {
            string path = HostDesktop.FileDialog.Open(title, "Images", new[] { "png", "jpg", "jpeg" });
            if (string.IsNullOrEmpty(path)) return null;
            byte[] bytes = File.ReadAllBytes(path);
            return new ImageData { Bytes = bytes, Mime = Check.DetectImageType(bytes), FileName = Path.GetFileName(path) };
        }

        /// <summary>Asks for a file with one of the extensions (given without dots), or null when
        /// cancelled.</summary>
        public static string PickFilePath(string title, string filterName, string[] extensions)
        {
            string path = HostDesktop.FileDialog.Open(title, filterName, extensions);
            return string.IsNullOrEmpty(path) ? null : path;
        }

        /// <summary>Asks where to save a file, or null when cancelled; the extension is added
        /// when the typed name has none.</summary>
        public static string SavePath(string title, string defaultFileName, string filterName, string extension)
        {
            string path = HostDesktop.FileDialog.Save(title, defaultFileName, filterName, extension);
            if (string.IsNullOrEmpty(path)) return null;
            return Path.GetExtension(path).Length == 0 ? path + "." + extension : path;
        }

        /// <summary>Asks where to save, writes text there and returns the path written, or null
        /// when cancelled.</summary>
        public static string SaveText(string title, string defaultFileName, string filterName, string extension, string text)
        {
            string path = SavePath(title, defaultFileName, filterName, extension);
            if (path != null) File.WriteAllText(path, text, new UTF8Encoding(true));
            return path;
        }
    }
}
