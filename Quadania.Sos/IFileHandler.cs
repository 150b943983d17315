namespace Quadania.Sos
{
    /// <summary>
    /// The file work of the SOS run: local files and folders, XCOPY, and the HTTP (WebDAV) distribution point.
    /// </summary>
    public interface IFileHandler
    {
        string GetTextFileData(string path);
        bool WriteFile(string path, string contents);
        bool HasPartions(bool isUEFI);
        bool CopyFile(string source, string destination);
        bool CopyFolders(string source, string destination, bool overWriteExistingFiles);
        bool DeleteFileIfExists(string path);
        bool FileExist(string path);
        bool DirectoryExist(string path);
        bool XCopy(string source, string destination);
        bool MergeLogfile();
        bool HttpCopyFile(string fileaddress, string destFolder, string user, string password);
        bool HttpCopyFolders(string address, string destFolder, string user, string password);
        bool ExtractDriverPackage(string hardwareDrivers);
    }
}
