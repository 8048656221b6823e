using System;
using System.Security.Permissions;
using System.IO;
using System.Net;
using System.IO.Compression;

namespace ZallaDor
{
    public class FileDownloader
    {
        /// <summary>
        /// downloads file from servers
        /// </summary>
        /// <param name="filetodownload">path to download from</param>
        /// <param name="pathtosave">path to save the file to</param>
        /// <param name="filenametosave">what to save the downloaded file as</param>
        /// <param name="username">credentials for server if required</param>
        /// <param name="password">credentials for server if required</param>
        /// <returns>null or error</returns>
        public static string DownLoadFile(string filetodownload, string pathtosave, string filenametosave = null, string username = null, string password = null)
        {
            // pathtosave must be non-null. A null value throws here, before VerifyFilePaths gets
            // to report it as an error string.
            string filetosaveas = pathtosave;

            // A separator is added only when missing, so "C:\temp" and "C:\temp\" both give
            // "C:\temp\name".
            if (!filetosaveas.EndsWith("" + System.IO.Path.DirectorySeparatorChar))
            {
                filetosaveas += System.IO.Path.DirectorySeparatorChar;
            }

            if (!String.IsNullOrEmpty(filenametosave))
            {
                filetosaveas += filenametosave;
            }
            else
            {
                string downfilename = System.IO.Path.GetFileName(filetodownload);
                filetosaveas += downfilename;
            }

            //determine if to download by URL
            if (filetodownload.StartsWith("http"))
            {   //yes
                return URLDownload(filetodownload, filetosaveas, username, password);
            }
            else if (filetodownload.StartsWith("ftp"))
            {
                return URLDownload(filetodownload, filetosaveas, username, password);
            }

            //necessary for UNC downloads
            return UNCDownload(filetodownload, filetosaveas, username, password);
        }

        /// <summary>
        /// checks to see if paths are valid
        /// </summary>
        /// <param name="filetodownload">to download</param>
        /// <param name="filetosave">to save</param>
        /// <returns>if not, string of what is wrong</returns>
        public static string VerifyFilePaths(string filetodownload, string filetosave)
        {
            if (String.IsNullOrEmpty(filetodownload))
            {
                return "File to download is null!";
            }

            if (String.IsNullOrEmpty(filetosave))
            {
                return "File to save as is null!";
            }

            if (!writeDirectoryExists(filetosave))
            {
                return "Could not create/read direct for: " + filetosave;
            }

            if (!deleteExistingFile(filetosave))
            {
                return "Could not delete/write: " + filetosave;
            }

            return null;
        }

        /// <summary>
        /// Checks to see if existing path exists or creates it
        /// </summary>
        /// <param name="filetosaveas">path to save to</param>
        /// <returns>true for success</returns>
        protected static bool writeDirectoryExists(string filetosaveas)
        {
            // GetDirectoryName returns null for a root path. Directory.Exists(null) is false, so
            // CreateDirectory then throws and false is returned.
            string downfilepath = System.IO.Path.GetDirectoryName(filetosaveas);
            if (!System.IO.Directory.Exists(downfilepath))
            {
                try
                {
                    System.IO.Directory.CreateDirectory(downfilepath);
                }
                catch (Exception)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// deletes existing file for copying
        /// </summary>
        /// <param name="filetosaveas">path of file to delete</param>
        /// <returns>true for success</returns>
        protected static bool deleteExistingFile(string filetosaveas)
        {
            if (!File.Exists(filetosaveas))
            {
                return true;
            }

            try
            {
                File.Delete(filetosaveas);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// A WebClient whose requests take Timeout in milliseconds for both connecting and reading.
        /// </summary>
        private class FSWebClient : WebClient
        {
            public int Timeout { get; set; }

            public FSWebClient()
            {
                this.Timeout = 60000;
            }

            protected override WebRequest GetWebRequest(Uri uri)
            {
                WebRequest webRequest = base.GetWebRequest(uri);
                // Timeout covers getting the response. ReadWriteTimeout covers stream reads, so a
                // download that stalls midway also fails after 60000 ms (60 s) instead of hanging.
                webRequest.Timeout = this.Timeout;
                HttpWebRequest httpWebRequest = webRequest as HttpWebRequest;
                if (httpWebRequest != null)
                {
                    httpWebRequest.ReadWriteTimeout = this.Timeout;
                }
                FtpWebRequest ftpWebRequest = webRequest as FtpWebRequest;
                if (ftpWebRequest != null)
                {
                    ftpWebRequest.ReadWriteTimeout = this.Timeout;
                }
                return webRequest;
            }
        }

        /// <summary>
        /// downloads a file from a URL
        /// </summary>
        /// <param name="filetodownload">path of file to download (including file name)</param>
        /// <param name="filetosaveas">save path of file (including file name)</param>
        /// <returns>error message if not downloaded, null if Success</returns>
        public static string URLDownload(string filetodownload, string filetosaveas, string username = null, string password = null)
        {
            string returnresult = VerifyFilePaths(filetodownload, filetosaveas);

            if (!String.IsNullOrEmpty(returnresult))
            {
                return returnresult;
            }

            // Three attempts in total, with no delay between them. Only the last failure's message
            // is returned.
            int attemptsremaining = 3;

            while (true)
            {
                try
                {
                    // A new client is made for each attempt, so every retry gets fresh credentials
                    // and timeouts.
                    using (FSWebClient miniClient = new FSWebClient())
                    {
                        // Credentials are set when either value is present, so a user name with an
                        // empty password is still sent.
                        if (!String.IsNullOrEmpty(username) || !String.IsNullOrEmpty(password))
                        {
                            miniClient.Credentials = new NetworkCredential(username, password);
                        }
                        miniClient.DownloadFile(filetodownload, filetosaveas);
                    }
                }
                catch (Exception ex)
                {
                    attemptsremaining--;

                    if (attemptsremaining > 0)
                    {
                        continue;
                    }

                    return ex.Message;
                }

                break;
            }

            return null;
        }

        /// <summary>
        /// downloads a file from the UNC network
        /// </summary>
        /// <param name="filetodownload">path of file to download (including file name)</param>
        /// <param name="filetosaveas">save path of file (including file name)</param>
        /// <returns>error message if not downloaded, null if success</returns>
        public static string UNCDownload(string filetodownload, string filetosaveas, string username = null, string password = null)
        {
            string returnresult = VerifyFilePaths(filetodownload, filetosaveas);

            if (!String.IsNullOrEmpty(returnresult))
            {
                return returnresult;
            }

            // checkfile is computed but not used afterwards.
            string checkfile = Path.GetFullPath(filetosaveas);

            try
            {
                // No overwrite flag is passed, so this copy depends on VerifyFilePaths having
                // already deleted any existing target.
                File.Copy(filetodownload, filetosaveas);
            }
            catch (Exception ex)
            {
                return ex.Message;
            }

            return null;
        }
    }
}
