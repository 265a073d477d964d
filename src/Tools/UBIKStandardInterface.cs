/*
 * Turns a string dictionary of parameters into settings for an interface module: data view and
 * object, file and folder paths, log settings, record lifetime and a delete flag. Database
 * parameters fill the placeholder tokens of a connection string template one by one, and any token
 * without a parameter stays in the string as literal text. IsInitialized stores the environment
 * the caller passes in and initializes its customizing, and the UBIKEnvironment property then
 * returns it. Until Init runs, the getters return the defaults: lifetime -1, no file deletion,
 * level lError and the unfilled template.
 */
using System;
using System.Collections.Generic;


using UBIK.Kernel.Formulars;

namespace UBIK.Interface.Module.XML.Tools
{
    public abstract class UBIKStandardInterface : UBIKInterfaceBase
    {
        //constants
        public static string c_DBServer = InterfaceManager.DEFAULT_PARAM_SERVER.Key;
        public static string c_DBCatalog = InterfaceManager.DEFAULT_PARAM_INSTANCE.Key;
        public static string c_DBUser = InterfaceManager.DEFAULT_PARAM_USER.Key;
        public static string c_DBPWD = InterfaceManager.DEFAULT_PARAM_PASSWORD.Key;
        public static string c_workingFolder = "WorkingFolder";
        public static string c_dataFileName = "DataFile";
        public static string c_mappingFileName = "DataMappingFile";
        public static string c_dataView = "DataView";
        public static string c_dataObject = "DataObject";
        public static string c_deleteFile = "DeleteFile";
        public static string c_logFolder = "LogFolder";
        public static string c_logFileName = "LogFile";
        public static string c_logLevel = "LogLevel";
        public static string c_recordLifeTime = "RecordLifeTime";

        /// <summary>
        /// Tokens in m_connectString that Init replaces with the matching parameter values.
        /// </summary>
        public static string SERVER_NAME = "$SERVER$";
        public static string CATALOG_NAME = "$CATALOG$";
        public static string USER_NAME = "$USER$";
        public static string PWD = "$PWD$";

        #region members
        /// <summary>
        /// Template with all four tokens; for example, with only the server parameter "srv1" given,
        /// the result contains "Data Source=srv1;Initial Catalog=$CATALOG$".
        /// </summary>
        private string m_connectString = String.Format("Data Source={0};Initial Catalog={1};Persist Security Info=True;User ID={2};Password={3}"
                                                , SERVER_NAME
                                                , CATALOG_NAME
                                                , USER_NAME
                                                , PWD
                                    );
        /// <summary>
        /// Stays -1 unless Init receives a RecordLifeTime parameter.
        /// </summary>
        private int m_recordLifeTime = -1;
        private bool m_deleteFile = false;
        /// <summary>
        /// Also the fallback when the LogLevel parameter is missing or not a known level.
        /// </summary>
        private LogLevel m_logLevel = LogLevel.lError;
        private UBIK.Kernel.UBIKEnvironment m_ubikEnvironment;
        #endregion

        #region properties
        public string DataView { get; set; }

        public string DataObject { get; set; }

        public string DatafileName { get; set; }

        public string Workingfolder { get; set; }

        public string MappingFile { get; set; }

        public string Logfolder { get; set; }

        public string LogfileName { get; set; }

        public UBIK.Kernel.UBIKEnvironment UBIKEnvironment {
            get { return m_ubikEnvironment; }
        }
        #endregion

        #region methods
        /// <summary>
        /// Every key is optional: an absent key leaves its field unchanged, and a present key
        /// overwrites it.
        /// </summary>
        public override void Init(Dictionary<string, string> parameters)
        {
            string strParameter = "";
            if (parameters.TryGetValue(c_dataView, out strParameter))
            {
                this.DataView = strParameter;
            }
            if (parameters.TryGetValue(c_dataObject, out strParameter))
            {
                this.DataObject = strParameter;
            }
            if (parameters.TryGetValue(c_deleteFile, out strParameter))
            {
                // Only the exact text "1" turns deletion on; "true", "01" or any other value turns
                // it off.
                m_deleteFile = (strParameter == "1");
            }
            if (parameters.TryGetValue(c_dataFileName, out strParameter))
            {
                this.DatafileName = strParameter;
            }
            if (parameters.TryGetValue(c_workingFolder, out strParameter))
            {
                this.Workingfolder = strParameter;
            }
            if (parameters.TryGetValue(c_logFolder, out strParameter))
            {
                this.Logfolder = strParameter;
            }
            if (parameters.TryGetValue(c_logFileName, out strParameter))
            {
                this.LogfileName = strParameter;
            }
            if (parameters.TryGetValue(c_logLevel, out strParameter))
            {
                // Unlike RecordLifeTime, a bad log level value does not throw and gives lError
                // instead.
                m_logLevel = EvaluateLogLevel(strParameter);
            }
            if (parameters.TryGetValue(c_mappingFileName, out strParameter))
            {
                this.MappingFile = strParameter;
            }
            if (parameters.TryGetValue(c_recordLifeTime, out strParameter))
            {
                // Int32.Parse throws on non-numeric or out-of-range text, so such a value ends
                // Init before the database parameters are applied.
                m_recordLifeTime = Int32.Parse(strParameter);
            }
            if (parameters.TryGetValue(c_DBServer, out strParameter))
            {
                // After a token is replaced it is gone from the string, so calling Init again
                // cannot change this part of the connection string.
                m_connectString = m_connectString.Replace(SERVER_NAME, strParameter);
            }
            if (parameters.TryGetValue(c_DBCatalog, out strParameter))
            {
                m_connectString = m_connectString.Replace(CATALOG_NAME, strParameter);
            }
            if (parameters.TryGetValue(c_DBUser, out strParameter))
            {
                m_connectString = m_connectString.Replace(USER_NAME, strParameter);
            }
            if (parameters.TryGetValue(c_DBPWD, out strParameter))
            {
                m_connectString = m_connectString.Replace(PWD, strParameter);
            }
        }

        public override bool IsInitialized(UBIK.Kernel.UBIKEnvironment ubikEnvironment)
        {
            // The environment is stored before use, so UBIKEnvironment returns it after this call.
            m_ubikEnvironment = ubikEnvironment;
            m_ubikEnvironment.InitCustomizing(false);
            return (m_ubikEnvironment != null);
        }

        public override string ConnectString
        {
            get { return m_connectString; }
        }

        public override bool LiveMode
        {
            get { return true; }
        }

        public override int RecordLifeTime
        {
            get { return m_recordLifeTime; }
        }

        public bool DeleteFile
        {
            get { return m_deleteFile; }
        }

        public LogLevel LogLevel
        {
            get { return m_logLevel; }
        }

        /// <summary>
        /// Accepts only the exact numbers 0, 10, 20, 25, 30 and 40; for example "25" gives
        /// lInfoDeep, while "15", "Debug" or "-1" give lError, because lSystem has no case in the
        /// switch.
        /// </summary>
        private LogLevel EvaluateLogLevel(string value)
        {
            int iValue = 0;
            if (Int32.TryParse(value, out iValue))
            {
                switch (iValue)
                {
                    case (int)LogLevel.lError:
                        return LogLevel.lError;
                    case (int)LogLevel.lWarning:
                        return LogLevel.lWarning;
                    case (int)LogLevel.lInfo:
                        return LogLevel.lInfo;
                    case (int)LogLevel.lInfoDeep:
                        return LogLevel.lInfoDeep;
                    case (int)LogLevel.lDebug:
                        return LogLevel.lDebug;
                    case (int)LogLevel.lTrace:
                        return LogLevel.lTrace;
                }
            }
            // Reached for text that does not parse as an integer and for numbers that match no
            // case.
            return LogLevel.lError;
        }
        #endregion
    }
}
