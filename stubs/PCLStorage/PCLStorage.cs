// Stand-in for the PCLStorage package, which the package registry does not serve: the called
// members over real folders and files. LocalStorage is the user's local application data folder,
// as on a desktop; the device stand-in points that at the folder it gives the app.
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace PCLStorage
{
    /// <summary>
    /// Folders and files under LocalStorage are real directories on disk: each DiskFolder method
    /// runs its work in Task.Run, joins the given name to its own Path, and returns a DiskFolder or
    /// DiskFile that holds only that path, which ReadAllTextAsync and WriteAllTextAsync then read
    /// or write whole. The enum keeps just two of the library's four collision options.
    /// </summary>
    public enum CreationCollisionOption { ReplaceExisting = 1, OpenIfExists = 3 }

    public interface IFileSystem
    {
        IFolder LocalStorage { get; }
    }

    public interface IFolder
    {
        string Path { get; }
        Task<IFolder> CreateFolderAsync(string desiredName, CreationCollisionOption option, CancellationToken cancellationToken = default(CancellationToken));
        Task<IFile> CreateFileAsync(string desiredName, CreationCollisionOption option, CancellationToken cancellationToken = default(CancellationToken));
        Task<IFile> GetFileAsync(string name, CancellationToken cancellationToken = default(CancellationToken));
        Task DeleteAsync(CancellationToken cancellationToken = default(CancellationToken));
    }

    public interface IFile
    {
        string Path { get; }
    }

    public static class FileSystem
    {
        public static IFileSystem Current { get; } = new DiskFileSystem();
    }

    public static class FileExtensions
    {
        public static Task<string> ReadAllTextAsync(this IFile file) => Task.Run(() => File.ReadAllText(file.Path));

        public static Task WriteAllTextAsync(this IFile file, string contents) => Task.Run(() => File.WriteAllText(file.Path, contents ?? ""));
    }

    class DiskFileSystem : IFileSystem
    {
        public IFolder LocalStorage
        {
            get
            {
                string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
                return new DiskFolder(root);
            }
        }
    }

    class DiskFolder : IFolder
    {
        public DiskFolder(string path) { Path = path; }

        public string Path { get; }

        public Task<IFolder> CreateFolderAsync(string desiredName, CreationCollisionOption option, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.Run<IFolder>(() =>
            {
                string path = System.IO.Path.Combine(Path, desiredName);
                if (option == CreationCollisionOption.ReplaceExisting && Directory.Exists(path))
                    Directory.Delete(path, true);
                Directory.CreateDirectory(path);
                return new DiskFolder(path);
            });
        }

        public Task<IFile> CreateFileAsync(string desiredName, CreationCollisionOption option, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.Run<IFile>(() =>
            {
                string path = System.IO.Path.Combine(Path, desiredName);
                if (option == CreationCollisionOption.ReplaceExisting || !File.Exists(path))
                    File.WriteAllText(path, "");
                return new DiskFile(path);
            });
        }

        public Task<IFile> GetFileAsync(string name, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.Run<IFile>(() =>
            {
                string path = System.IO.Path.Combine(Path, name);
                if (!File.Exists(path))
                    throw new FileNotFoundException("File does not exist: " + path);
                return new DiskFile(path);
            });
        }

        public Task DeleteAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.Run(() => Directory.Delete(Path, true));
        }
    }

    class DiskFile : IFile
    {
        public DiskFile(string path) { Path = path; }

        public string Path { get; }
    }
}
