/*
 * Groups SQL connection and transaction-log options as public fields with no logic, so the whole
 * object can be serialized and restored as one record.
 */
using System;

namespace XmlDbAdapter
{
    [Serializable]
    public class SqlAdapterUserSettings
    {
        public string Server;
        public string Database;
        public string UserID;
        public string Password;
        public bool UseExistingLogin;
        public bool OverrideDefaults;
        public string TxnLogOutFile;
        public string TxnLogInFile;
        public int TxnLogMaxDaysToKeep = 3;
        public int TxnLogReadFreqMin = 15;
    }
}
