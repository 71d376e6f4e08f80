/*
 * Gathers text reading and writing, temporary paths, existence checks, file deletion and the
 * working directory behind an interface that can be replaced.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ArtifactTool
{
    public interface IFileSystem
    {
        Task<string> ReadAllTextAsync(string filePath, CancellationToken cancellationToken);
        string GetTempFileFullPath();
        string GetTempFullPath();
        TextWriter OpenTextWriter(string filePath);
        StreamReader OpenText(string filePath);
        bool FileExists(string filePath);
        bool DirectoryExists(string directoryPath);
        void DeleteFile(string filePath);
        string GetWorkingDirectory();
    }
}
