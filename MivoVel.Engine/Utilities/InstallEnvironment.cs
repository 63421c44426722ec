using System;
using System.IO;

namespace MivoVel.Engine.Utilities
{
    /// <summary>
    /// This static class represents the environment in which this application instance is running.
    /// </summary>
    public static class InstallEnvironment
    {
        /// <summary>
        /// Get the root staging directory from which all other directories are based.
        /// </summary>
        /// <returns></returns>
        public static DirectoryInfo GetStagingDirectory()
        {
            string path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\BioWare\Dragon Age\MivoVel";
            DirectoryInfo stagingDir = new DirectoryInfo(path);
            stagingDir.Create();
            return stagingDir;
        }
        
        /// <summary>
        /// Get the information directory used when gathering local information prior to contacting the servers.
        /// </summary>
        /// <returns></returns>
        public static DirectoryInfo GetInfoDirectory()
        {
            DirectoryInfo stagingDir = GetStagingDirectory();
            DirectoryInfo infoDir = new DirectoryInfo(stagingDir.FullName + @"\Info");
            infoDir.Create();
            return infoDir;
        }

        /// <summary>
        /// Get the content download and unpack directory where content is staged during download and unpack phases.
        /// </summary>
        /// <returns></returns>
        public static DirectoryInfo GetDataDirectory()
        {
            DirectoryInfo stagingDir = GetStagingDirectory();
            DirectoryInfo dataDir = new DirectoryInfo(stagingDir.FullName + @"\Data");
            dataDir.Create();
            return dataDir;
        }

        /// <summary>
        /// Get the log file directory.
        /// </summary>
        /// <returns></returns>
        public static DirectoryInfo GetLogsDirectory()
        {
            DirectoryInfo stagingDir = GetStagingDirectory();
            DirectoryInfo logsDir = new DirectoryInfo(stagingDir.FullName + @"\Logs");
            logsDir.Create();
            return logsDir;
        }
    }
}
