using System;
using System.IO;

namespace Pribedex.Core
{
    /// <summary>
    /// Builds folder and file paths one level at a time.
    /// </summary>
    public class PathBuilder
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PathBuilder"/> class from a special folder.
        /// </summary>
        /// <param name="folder">
        /// The special folder to start from.
        /// </param>
        public PathBuilder(Environment.SpecialFolder folder)
            : this(Environment.GetFolderPath(folder))
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PathBuilder"/> class from a folder path.
        /// </summary>
        /// <param name="directory">
        /// The folder path.
        /// </param>
        public PathBuilder(string directory)
        {
            this.Directory = directory;
        }

        /// <summary>
        /// Gets the path of the folder.
        /// </summary>
        public string Directory { get; }

        /// <summary>
        /// Gets a value indicating whether the folder exists.
        /// </summary>
        public bool DirectoryExist => System.IO.Directory.Exists(this.Directory);

        /// <summary>
        /// Goes down one or more folders.
        /// </summary>
        /// <param name="names">
        /// The folder names, outermost first.
        /// </param>
        /// <returns>
        /// A builder for the deepest folder.
        /// </returns>
        public PathBuilder Directories(params string[] names)
        {
            var result = this;
            foreach (var name in names)
            {
                result = result.SingleDir(name);
            }

            return result;
        }

        /// <summary>
        /// Goes down one folder.
        /// </summary>
        /// <param name="name">
        /// The folder name.
        /// </param>
        /// <returns>
        /// A builder one level deeper.
        /// </returns>
        public PathBuilder SingleDir(string name)
        {
            return new PathBuilder(Path.Combine(this.Directory, name));
        }

        /// <summary>
        /// Makes sure the folder exists.
        /// </summary>
        /// <returns>
        /// This builder.
        /// </returns>
        public PathBuilder Create()
        {
            System.IO.Directory.CreateDirectory(this.Directory);
            return this;
        }

        /// <summary>
        /// The path of a file in this folder, the name taken as it is.
        /// </summary>
        /// <param name="name">
        /// The file name.
        /// </param>
        /// <returns>
        /// The file path.
        /// </returns>
        public string SimpleFile(string name)
        {
            return Path.Combine(this.Directory, name);
        }

        /// <summary>
        /// The path of a file in this folder with the given extension; a name that already ends with
        /// it, or a null extension, leaves the name as it is.
        /// </summary>
        /// <param name="name">
        /// The file name.
        /// </param>
        /// <param name="extension">
        /// The extension, with or without its dot.
        /// </param>
        /// <returns>
        /// The file path.
        /// </returns>
        public string File(string name, string extension = null)
        {
            if (!string.IsNullOrEmpty(extension))
            {
                var ext = extension.StartsWith(".") ? extension : "." + extension;
                if (!name.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
                {
                    name += ext;
                }
            }

            return this.SimpleFile(name);
        }
    }
}
