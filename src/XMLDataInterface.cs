/*
 * Runs an XML import or export against the UBIK environment, driven by settings exposed by the
 * base interface. StartImport and StartExport each create a file manager for the data file, a
 * fresh DataFactory and, when a mapping file is set, an XMLConverter, then hand these to
 * XMLDataImport or XMLDataExport. Each run ends with StopProcessing, then FinishImport or
 * FinishExport, then CleanUp, which unregisters the logger. Logging goes through LogManager with
 * this instance as the registered key and is active only after EnableLog succeeds.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Reflection;

using UBIK.Kernel;
using UBIK.Interface.Module.XML.Tools;

namespace UBIK.Interface.Module.XML {
  public class XMLDataInterface : UBIK.Interface.Module.XML.Tools.UBIKStandardInterface, IUBIKImport, IUBIKExport {
    private DataFactory dataFactory;

    /*
     * File IO 
     */
    private ImportFileManager importFileManager;
    private ExportFileManager exportFileManager;

    #region Logging
    private string logFileFullPath;
    private bool logEnabled = false;
    private LogLevel logLevel;
    #endregion Logging

    #region Converter

    private XMLConverter xmlConverter;

    #endregion Converter

    private XMLDataImport xmlDataImport;
    private XMLDataExport xmlDataExport;

    #region Creator/Finalisation/Init

    public XMLDataInterface() : base() {
    }

    public override void Init(Dictionary<string, string> parameters) {
      base.Init(parameters);
      // These lines are written only when the log file could be created and registered.
      if (this.EnableLog(this.Logfolder, this.LogfileName, this.LogLevel)) {
        this.WriteLog(MethodInfo.GetCurrentMethod(), "ConnectString=" + this.ConnectString);
        this.WriteLog(MethodInfo.GetCurrentMethod(), "DataFile=" + this.DatafileName);
        this.WriteLog(MethodInfo.GetCurrentMethod(), "DataMappingFile=" + this.MappingFile);
        this.WriteLog(MethodInfo.GetCurrentMethod(), "DataView=" + this.DataView);
      }
    }

    public override void CleanUp() {
      if (logEnabled) {
        // An empty message still records the timestamp and the calling method.
        WriteLog(MethodInfo.GetCurrentMethod(), "");
        LogManager.UnRegisterFromLog(this);
      }
      // Stays null unless StartImport has run. After an import the processing file is already
      // deleted, and deleting it again still succeeds.
      if (importFileManager != null) {
        importFileManager.StopProcessing();
      }
    }
    #endregion
    #region Logging Management

    /// <summary>
    /// The log file is created only when the Logfolder property is non-empty, and an existing file
    /// is kept and appended to. logEnabled ends true only if the file was created and registration
    /// with LogManager succeeded.
    /// </summary>
    public bool EnableLog(string logFolder, string logFileName, LogLevel logLevel) {
      this.logEnabled = false;
      if (Logfolder != null && Logfolder.Length > 0) {
        this.logFileFullPath = LogManager.CreateNewLog(logFolder, logFileName, false);
        if (this.logFileFullPath != null) {
          this.logEnabled = LogManager.RegisterForLog(this, logFileFullPath, logLevel);
        }
        // The level is stored even when registration fails.
        this.logLevel = logLevel;
      }
      return this.logEnabled;
    }

    private void WriteLog(MethodBase callMethod, string logMessage) {
      if (logEnabled) {
        // Every message from this class is logged in the system category.
        LogManager.WriteLog(this, LogCategory.cSystemCategory, callMethod, logMessage);
      }
    }
    #endregion Logging Management


    #region IUBIKImport Members

    public virtual void FinishImport() {
      if (logEnabled) { 
        WriteLog(MethodInfo.GetCurrentMethod(), ""); 
      } 
    }

    public virtual void StartImport() {
      if (logEnabled) { 
        WriteLog(MethodInfo.GetCurrentMethod(), ""); 
      }
      // A new manager per run means a new Guid processing file.
      this.importFileManager = new ImportFileManager(this.Workingfolder, this.DatafileName, this.DeleteFile);
      // When the data file is missing, nothing is imported and none of the finishing steps run.
      if (this.importFileManager.StartProcessing()) {
        #region Datafactory and Converter init
        // A new DataFactory per run starts with empty query and object caches.
        this.dataFactory = new DataFactory(this.UBIKEnvironment);
        this.xmlDataImport = new XMLDataImport(this.dataFactory);
        if (logEnabled) {
          this.xmlDataImport.EnableLog(this);
        }

        #region Converter
        // Without a mapping file, xmlConverter keeps whatever converter an earlier run left, or
        // null.
        if (this.MappingFile.Length > 0) {
          this.xmlConverter = new XMLConverter(this.dataFactory);
          this.xmlConverter.InitXMLMapping(this.MappingFile);
        }
        #endregion Converter
        #endregion Datafactory and Converter init
        // Reads the processing copy, not the data file itself.
        this.xmlDataImport.ImportFromXML(this.importFileManager.ProcessingFileFullPath, this.xmlConverter);
        this.importFileManager.StopProcessing();
        this.FinishImport();
        // CleanUp unregisters this instance, so its messages no longer reach LogManager's file
        // until EnableLog is called again.
        CleanUp();
      }
    }

    #endregion

    #region IUBIKExport Members

    public virtual void FinishExport() {
      if (logEnabled) {
        WriteLog(MethodInfo.GetCurrentMethod(), "");
      }
    }

    public virtual void StartExport() {
      if (logEnabled) {
        WriteLog(MethodInfo.GetCurrentMethod(), "");
      }
      this.exportFileManager = new ExportFileManager(this.Workingfolder, this.DatafileName, this.DeleteFile);
      // ExportFileManager.StartProcessing always returns true, so this block always runs.
      if (this.exportFileManager.StartProcessing()) {

        this.dataFactory = new DataFactory(this.UBIKEnvironment);

        #region Converter
        if (this.MappingFile.Length > 0) {
          this.xmlConverter = new XMLConverter(this.dataFactory);
          this.xmlConverter.InitXMLMapping(this.MappingFile);
        }
        #endregion Converter

        // Without a DataView no file is written, and StopProcessing then finds nothing to move.
        if (this.DataView != null) {
          this.xmlDataExport = new XMLDataExport(this.dataFactory);
          if (logEnabled) {
            // The exporter receives the log file path, whereas the importer receives this
            // instance.
            this.xmlDataExport.EnableLog(this.logFileFullPath);
          }
          XmlDocument xmlExportDoc = new XmlDocument();
          xmlDataExport.ExportToXML(this.DataView, this.DataObject, xmlExportDoc, this.xmlConverter);
          // Saved to the Guid processing path; StopProcessing then moves it onto DatafileName.
          xmlExportDoc.Save(this.exportFileManager.ProcessingFileFullPath);
        }
        this.exportFileManager.StopProcessing();
        this.FinishExport();
        CleanUp();
      }
    }
    #endregion
  }
}
