using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ArtifactTool
{
    /// <summary>
    /// Thin wrapper over System.IO, so that code using it can run against a fake file system.
    /// </summary>
    public class FileSystem : IFileSystem
    {
        /// <summary>
        /// See <see cref="IFileSystem.DirectoryExists(string)"/>
        /// </summary>
        public bool DirectoryExists(string directoryPath)
        {
            return Directory.Exists(directoryPath);
        }

        /// <summary>
        /// See <see cref="IFileSystem.FileExists(string)"/>
        /// </summary>
        public bool FileExists(string filePath)
        {
            return File.Exists(filePath);
        }
        /// <summary>
        /// See <see cref="IFileSystem.DeleteFile(string)"/>
        /// </summary>
        public void DeleteFile(string filePath)
        {
            File.Delete(filePath);
        }

        /// <summary>
        /// See <see cref="IFileSystem.ReadAllTextAsync(string, System.Threading.CancellationToken)"/>
        /// </summary>
        public Task<string> ReadAllTextAsync(string filePath, CancellationToken cancellationToken)
        {
            return File.ReadAllTextAsync(filePath, cancellationToken);
        }

        /// <summary>
        /// See <see cref="IFileSystem.OpenText(string)"/>
        /// </summary>
        public StreamReader OpenText(string filePath)
        {
            return File.OpenText(filePath);
        }

        /// <summary>
        /// See <see cref="IFileSystem.OpenTextWriter(string)"/>
        /// </summary>
        public TextWriter OpenTextWriter(string filePath)
        {
            // Overwrites any existing file. It writes with Encoding.Default, which on .NET Core is
            // UTF-8 without a BOM.
            return new StreamWriter(filePath, false, Encoding.Default);
        }

        /// <summary>
        /// See <see cref="IFileSystem.GetTempFileFullPath()"/>
        /// </summary>
        public string GetTempFileFullPath()
        {
            // Creates an empty, uniquely named file on disk and returns its path. The caller owns
            // the file and must delete it.
            return Path.GetTempFileName();
        }

        /// <summary>
        /// See <see cref="IFileSystem.GetTempFullPath()"/>
        /// </summary>
        public string GetTempFullPath()
        {
            return Path.GetTempPath();
        }

        /// <summary>
        /// See <see cref="IFileSystem.GetWorkingDirectory()"/>
        /// </summary>
        public string GetWorkingDirectory()
        {
            return Directory.GetCurrentDirectory();
        }
    }
}
