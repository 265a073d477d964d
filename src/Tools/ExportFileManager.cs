/*
 * Handles the export side: the exporter writes to the temporary processing path, and
 * StopProcessing moves the finished file onto WorkingFileName, replacing any file already there.
 */
using System.IO;

namespace UBIK.Interface.Module.XML.Tools {
  public class ExportFileManager : InterfaceFileManager {
    #region Constructors
    public ExportFileManager() {
    }

    public ExportFileManager(string workingFolder, string fileFullPath)
      : base(workingFolder, fileFullPath) {
    }

    public ExportFileManager(string workingFolder, string fileFullPath, bool deleteFile)
      : base(workingFolder, fileFullPath, deleteFile) {
    }
    #endregion Constructors

    #region Implementation of base

    /// <summary>
    /// There is nothing to prepare, because the processing file is created by whatever writes the
    /// export.
    /// </summary>
    public override bool StartProcessing() {
      return true;
    }

    public override bool StopProcessing() {
      // Returns false when no export file was written.
      if (File.Exists(this.ProcessingFileFullPath)) {
        return this.MoveFile(this.ProcessingFileFullPath, this.WorkingFileName);
      }
      return false;
    }
    #endregion Implementation of base
  }
}
