using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

using UBIK.Kernel;

namespace UBIK.Interface.Module.XML.Tools {
  /// <summary>
  /// Keeps one log file path and one log level per registered inquirer, keyed by the inquirer
  /// object's own equality. Both maps are static, so every caller in the process shares them.
  /// </summary>
  public static class LogManager {
    private static string m_fileExtension = "log";
    private static Dictionary<object, string> dictLogFiles = new Dictionary<object, string>();
    private static Dictionary<object, LogLevel> dictLogLevels = new Dictionary<object, LogLevel>();

    public static bool IsRegistered(object inquirer) {
      return dictLogFiles.ContainsKey(inquirer);
    }

    /// <summary>
    /// Registers an inquirer for UBIK logging
    /// </summary>
    /// <param name="inquirer"></param>
    /// <param name="logFile"></param>
    /// <returns></returns>
    public static bool RegisterForLog(object inquirer, string logFile, LogLevel logLevel= LogLevel.lError) {
      try {
        bool result = false;
        // A null or empty path is rejected with false, and nothing is stored for the inquirer.
        if ((logFile != null) && (logFile.Length > 0)) {
          // A second registration for the same inquirer returns false and keeps the file and level
          // from the first registration.
          if (!IsRegistered(inquirer)) {
            dictLogFiles.Add(inquirer, logFile);
            result = true;
            // The guard keeps Add from throwing if a level is already stored for this inquirer.
            if (!dictLogLevels.ContainsKey(inquirer)) {
              dictLogLevels.Add(inquirer, logLevel);
            }
          }
        }
        return result;
      } catch {
        return false;
      }
    }

    /// <summary>
    /// Unregisters an inquirer from UBIK logging
    /// </summary>
    /// <param name="inquirer"></param>
    /// <returns></returns>
    public static bool UnRegisterFromLog(object inquirer) {
      try {
        bool result = false;
        if (IsRegistered(inquirer)) {
          result = dictLogFiles.Remove(inquirer);
          if (dictLogLevels.ContainsKey(inquirer)) {
            // When a level entry exists, the result reports the level removal and not the file
            // removal.
            result = dictLogLevels.Remove(inquirer);
          }
        }
        return result;
      } catch {
        return false;
      }
    }

    /// <summary>
    /// Checks is a category is logged
    /// </summary>
    /// <param name="logCat"></param>
    /// <returns></returns>
    private static bool LogCategoryIsActive(LogCategory logCat, LogLevel logLevel) {
      // Compares the numeric values of the two enums. For example, a category with value 3 is
      // written at level 3 or higher and dropped at level 2, so the enums' numbering must stay
      // aligned.
      int catLevel = (int)logCat;
      return ((int)logLevel >= catLevel);
    }

    /// <summary>
    /// Generate a LogFileName using GUIDs or other names
    /// </summary>
    /// <param name="logFolder"></param>
    /// <param name="logFileName"></param>
    /// <param name="deleteOldLog"></param>
    /// <returns></returns>
    public static string CreateNewLog(string logFolder, string logFileName, bool deleteOldLog) {
      // A null or empty name gets a GUID file name with the default extension.
      if ((logFileName == null) || (logFileName.Length == 0)) {
        logFileName = CreateNewFileName("");
      }
      string logFileFullPath = CreateFileFullPath(logFolder, logFileName);
      // Returns null when the file neither exists already nor could be created.
      if (CreateFile(logFileFullPath, deleteOldLog)) {
        return logFileFullPath;
      }
      return null;
    }
    /// <summary>
    /// Generate a IGUID or other new FileName with the specified extension
    /// </summary>
    /// <param name="fileExt"></param>
    /// <returns></returns>
    public static string CreateNewFileName(string fileExt) {
      // An empty extension falls back to the default, while a null extension throws here. Dots are
      // stripped, so ".log" and "log" both give "<guid>.log".
      if (fileExt.Length == 0) {
        fileExt = m_fileExtension;
      }
      return Guid.NewGuid().ToString()+"."+fileExt.Replace(".","");
    }

    /// <summary>
    /// Generate the full path of a log file using the file name of a log file and it's folder
    /// </summary>
    /// <param name="folder"></param>
    /// <param name="file"></param>
    /// <returns></returns>
    public static string CreateFileFullPath(string folder, string file) {
      // If the file name is rooted, Path.Combine ignores the folder. A null argument throws, and
      // CreateNewLog does not catch it.
      return Path.Combine(folder, file);
    }

    /// <summary>
    /// Create a log file 
    /// </summary>
    /// <param name="fileName"></param>
    /// <returns></returns>
    private static bool CreateFile(string fileName, bool deleteExists) {
      bool result;
      try {
        result = true;
        // An existing file is kept unless deleteExists is set, and the result is true either way,
        // so later entries are appended to the old content.
        if (File.Exists(fileName)) {
          if (deleteExists) {
            File.Delete(fileName);
            // Disposing the writer closes the handle, leaving an empty file behind.
            using (StreamWriter streamWriter = File.CreateText(fileName)) {
              result = (streamWriter != null);
            }
          }
        } else {
          using (StreamWriter streamWriter = File.CreateText(fileName)) {
            result = (streamWriter != null);
          }
        }
      } catch (Exception) {
        result = false;
      }
      return result;
    }
    /// <summary>
    /// Calls a general logging function with the information with all necessary parameters
    /// </summary>
    /// <param name="logCat"></param>
    /// <param name="loggerLevel"></param>
    /// <param name="logTS"></param>
    /// <param name="callMethod"></param>
    /// <param name="logMessage"></param>
    /// <param name="loggerFile"></param>
    private static void InternalWriteLog(LogCategory logCat, LogLevel loggerLevel, DateTime logTS, MethodBase callMethod, string logMessage, string loggerFile) {
      // The category is checked before any formatting, so filtered entries cost only this
      // comparison.
      if (LogManager.LogCategoryIsActive(logCat, loggerLevel)) {
        string prefLogMessage;
        string methodName = String.Format("{0}.{1}", callMethod.DeclaringType.FullName, callMethod.Name);
        // Writes tab-separated fields: the timestamp in the current culture's format, the category
        // text, "Namespace.Type.Method", and the message.
        prefLogMessage = String.Format("{0}\t{1}\t{2}\t{3}", logTS.ToString(), GetCategoryText(logCat), methodName, logMessage);
        // This method never creates the file. An entry is written only if the file exists, and
        // write failures are discarded.
        if (File.Exists(loggerFile)) {
          try {
            using (StreamWriter logWriter = File.AppendText(loggerFile)) {
              logWriter.WriteLine(prefLogMessage);
            }
          } catch {
          }
        }
      }
    }

    #region External Logging Functions

    /// <summary>
    /// General logging function that includes all necessary logging parameters without using a object reference 
    /// </summary>
    /// <param name="logCat">LogCategory</param>
    /// <param name="logTS">Timestamp DateTime</param>
    /// <param name="callMethod">Calling System.Reflection.MethodBase</param>
    /// <param name="logMessage">Logging message text</param>
    /// <param name="logFileFullPath">The fullpath and filename of the logging file</param>
    /// <param name="logLevel">Loglevel as logCategory</param>
    public static void WriteLog(LogCategory logCat, DateTime logTS, MethodBase callMethod, string logMessage, string logFileFullPath, LogLevel logLevel = LogLevel.lError) {
      LogManager.InternalWriteLog(logCat, logLevel, logTS, callMethod, logMessage, logFileFullPath);
    }

    /// <summary>
    /// General logging function with an object reference
    /// </summary>
    /// <param name="logClient">Logging object</param>
    /// <param name="logCat">LogCategory</param>
    /// <param name="logTS">Timestamp DateTime</param>
    /// <param name="callMethod">Calling System.Reflection.MethodBase</param>
    /// <param name="logMessage">Logging message text</param>
    public static void WriteLog(object logClient, LogCategory logCat, DateTime logTS, MethodBase callMethod, string logMessage) {
      string fileName;
      LogLevel loggerLevel;
      // An inquirer that is not registered is ignored without error.
      if (dictLogFiles.TryGetValue(logClient, out fileName) && dictLogLevels.TryGetValue(logClient, out loggerLevel)) {
        InternalWriteLog(logCat, loggerLevel, logTS, callMethod, logMessage, fileName);
      }
    }
    /// <summary>
    /// General logging function for a registered Logging object with the now Datetime.Now as timestamp
    /// </summary>
    /// <param name="logClient">Logging object</param>
    /// <param name="logCat">LogCategory</param>
    /// <param name="callMethod">Calling System.Reflection.MethodBase</param>
    /// <param name="logMessage">Logging message text</param>
    public static void WriteLog(object logClient, LogCategory logCat, MethodBase callMethod, string logMessage) {
      string fileName;
      LogLevel loggerLevel;
      if (dictLogFiles.TryGetValue(logClient, out fileName) && dictLogLevels.TryGetValue(logClient, out loggerLevel)) {
        InternalWriteLog(logCat, loggerLevel, DateTime.Now, callMethod, logMessage, fileName);
      }
    }
    #endregion External Logging Functions

    /// <summary>
    /// Returns the string representation of the LogCategory
    /// </summary>
    /// <param name="logCat"></param>
    /// <returns></returns>
    private static string GetCategoryText(LogCategory logCat) {
      // Categories not listed below are written as "?".
      string result = "?";
      switch (logCat) {
        case LogCategory.cSystemCategory:
          result = "SYSTEM";
          break;
        case LogCategory.cWarningCategory:
          result = UBIKKernel.cWarningCategory;
          break;
        case LogCategory.cErrorCategory:
          result = UBIKKernel.cErrorCategory;
          break;
        case LogCategory.cDebugCategory:
          result = UBIKKernel.cDebugCategory;
          break;
        case LogCategory.cInfoCategory:
          result = "INFO";
          break;
        case LogCategory.cInfoDeepCategory:
          result = "DETAIL";
          break;
        case LogCategory.cTraceCategory:
          result = "TRACE";
          break;
      }
      return result;
    }

    /// <summary>
    /// Executes a default preparation of a log message by adding the object classname and ID
    /// </summary>
    /// <param name="ubikObject"></param>
    /// <returns></returns>
    public static string PrepareLogMessage(RelationalObject ubikObject) {
      return "UBIK: " + ubikObject.MetaClass.Name + "(UID=" + ubikObject.ID + ")";
    }
  }
}
