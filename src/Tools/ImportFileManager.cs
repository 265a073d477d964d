/*
 * Handles the import side: StartProcessing places the data file at a temporary processing path for
 * reading, and StopProcessing deletes that temporary file afterwards.
 */
using System.IO;

namespace UBIK.Interface.Module.XML.Tools {
  public class ImportFileManager : InterfaceFileManager {
    #region Constructors
    public ImportFileManager() {
    }

    public ImportFileManager(string workingFolder, string fileFullPath)
      : base(workingFolder, fileFullPath) {
    }

    public ImportFileManager(string workingFolder, string fileFullPath, bool deleteFile)
      : base(workingFolder, fileFullPath, deleteFile) {
    }
    #endregion Constructors

    #region Overrides of base

    public override bool StartProcessing() {
      // Returns false when the data file is missing, so the caller skips the import. With
      // MoveDeleteFile set, the original leaves its working location; otherwise it stays and a
      // copy is read.
      if (File.Exists(this.WorkingFileName)) {
        if (this.MoveDeleteFile) {
          return this.MoveFile(this.WorkingFileName, this.ProcessingFileFullPath);
        } else {
          return this.CopyFile(this.WorkingFileName, this.ProcessingFileFullPath);
        }
      }
      return false;
    }

    public override bool StopProcessing() {
      // Also returns true when the file is already gone, because DeleteFile ignores a missing
      // file.
      return this.DeleteFile(this.ProcessingFileFullPath);
    }
    #endregion Implementation of base
  }
}
