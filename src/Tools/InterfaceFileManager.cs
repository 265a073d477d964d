/*
 * Serves as the base for the import and export file handlers. The data file itself stays at
 * WorkingFileName, and processing uses a temporary file in WorkingFolder named by a fresh Guid.
 * Subclasses decide, in StartProcessing and StopProcessing, how the data file and the processing
 * file are moved, copied or deleted, using the protected helpers here. Each helper catches
 * exceptions and reports failure through its return value.
 */
using System;
using System.IO;

namespace UBIK.Interface.Module.XML.Tools {
  abstract public class InterfaceFileManager {

    public string WorkingFolder { get; set; }
    protected string ProcessingFileName { get; set; }
    public string WorkingFileName { get; set; }
    /// <summary>
    /// When true, the import moves the data file instead of copying it.
    /// </summary>
    public bool MoveDeleteFile { get; set; }

    #region Constructors
    public InterfaceFileManager() {
      // A new Guid per instance keeps separate runs from sharing a processing file; the name has
      // no extension.
      this.ProcessingFileName = Guid.NewGuid().ToString();
    }

    public InterfaceFileManager(string workingFolder, string fileFullPath) {
      this.WorkingFolder = workingFolder;
      this.WorkingFileName = fileFullPath;
      this.ProcessingFileName = Guid.NewGuid().ToString();
      this.MoveDeleteFile = false;
    }

    public InterfaceFileManager(string workingFolder, string fileFullPath, bool moveDeleteFile) {
      this.WorkingFolder = workingFolder;
      this.WorkingFileName = fileFullPath;
      this.ProcessingFileName = Guid.NewGuid().ToString();
      this.MoveDeleteFile = moveDeleteFile;
    }
    #endregion Constructors

    #region Abstract Members
    abstract public bool StartProcessing();
    abstract public bool StopProcessing();
    #endregion Abstract MEmbers

    #region Virtual Members
    virtual public string ProcessingFileFullPath {
      // Recomputed on every read from the current WorkingFolder, so changing WorkingFolder changes
      // this path.
      get { return this.CreateTargetFileName(ProcessingFileName); }
    }
    virtual protected void CreateFilesToWorkingArea() {
      string tmpFileName = this.ProcessingFileFullPath;
      if (!String.IsNullOrEmpty(tmpFileName)) {
        this.CreateFile(tmpFileName);
      }
    }
    virtual protected void DeleteFilesFromWorkingArea() {
      string tmpFileName = this.ProcessingFileFullPath;
      if (!String.IsNullOrEmpty(tmpFileName)) {
        this.DeleteFile(tmpFileName);
      }
    }
    #endregion Virtual Members
    protected string CreateTargetFileName(string file) {
      return Path.Combine(this.WorkingFolder, file);
    }

    protected bool CreateFile(string fileName) {
      bool result;
      try {
        result = true;
        if (File.Exists(fileName)) {
          File.Delete(fileName);
        }
        // Close releases the handle that File.Create opens, leaving an empty file.
        File.Create(fileName).Close();
      } catch (Exception) {
        result = false;
      }
      return result;
    }

    protected bool DeleteFile(string fileName) {
      bool result;
      try {
        result = true;
        // A missing file counts as success.
        if (File.Exists(fileName)) {
          File.Delete(fileName);
        }
      } catch (Exception) {
        result = false;
      }
      return result;
    }

    protected bool MoveFile(string sourceFileName, string destFileName) {
      try {
        if (File.Exists(sourceFileName)) {
          // File.Move and File.Copy without overwrite throw when the destination exists, so it is
          // removed first. The method returns false when the source is missing or either step
          // throws.
          if (File.Exists(destFileName)) {
            this.DeleteFile(destFileName);
          }
          File.Move(sourceFileName, destFileName);
          return true;
        }
      } catch (Exception) { }
      return false;
    }

    protected bool CopyFile(string sourceFileName, string destFileName) {
      try {
        if (File.Exists(sourceFileName)) {
          if (File.Exists(destFileName)) {
            this.DeleteFile(destFileName);
          }
          File.Copy(sourceFileName, destFileName);
          return true;
        }
      } catch (Exception) { }
      return false;
    }
  }
}
