/*
 * Records exceptions as plain-text entries in a log file under the temp folder and can send that
 * file off as an error report. LogError reports the exception to Xamarin Insights, then hands it
 * to LogErrorToFile, which resolves the log path and has WriteErrorLog append the text that
 * CreateErrorLog builds, returning that text. Resolving the path may create the folder and file,
 * or delete a file that has grown past the size limit. The path lives in the shared static
 * strLogFilePath, which GetLogFilePath sets on first use, and loggingLocker keeps file writes from
 * overlapping with EmailLogFile's send. The sending path reads the whole file into memory and
 * passes it, under a unique name, to a TalvoVio instance, and its completion handler logs any
 * failure back into the same file.
 */
using System;

using System.Net;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Net.Mail;
using Xamarin;
using System.Collections;
using System.ComponentModel;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.IO.IsolatedStorage;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Net.Sockets;

namespace BeldaRex
{
    public class ErrorLog
    {
        /// <summary>
        /// Empty until GetLogFilePath stores the temp-folder path here; once it is set,
        /// LogErrorToFile takes the size-check branch instead. A caller may also assign its own
        /// full path, which must contain a directory separator.
        /// </summary>
        public static string strLogFilePath = String.Empty;
        static StreamWriter sw = null;
        /// <summary>
        /// LogErrorToFile and EmailLogFile both lock on this, so an append to the file and the read
        /// for sending never run at the same time on different threads.
        /// </summary>
        public static object loggingLocker = new object();
        public static string ApplicationName         = "Zu3D";

        /// <summary>
        /// These device fields start empty and are filled in by callers. LogError puts all of them
        /// into its field list, and createErrorLog prints Version after the text "Windows".
        /// </summary>
        public static string Version = "";
        public static string OSVersion = "";
        public static string OSName="";
        public static string DeviceID = "";
        public static string DeviceName= "";
        public static string Model = "";
        public static string POSTurl = "http://errors.example/collect/default.aspx";

        /// <summary>
        /// Checked by Output, which returns at once while this keeps its initial false.
        /// </summary>
        private static bool outputtingEnabled = false;

        /// <summary>
        /// Win32 call from User32. createErrorLog passes flag 0 for the current process and prints
        /// the result as GDICount. Where User32 cannot be loaded the call throws, and
        /// createErrorLog catches that.
        /// </summary>
        [DllImport("User32")]
        public static extern int GetGuiResources(IntPtr hProcess, int uiFlags);

        #region Public Methods [Log File Creation] -- LogErrorToFile & CreateErrorLog

        /// <summary>
        /// Returns the text appended to the log, or null when the directory cannot be made or any
        /// step throws. The whole method runs under loggingLocker.
        /// </summary>
        public static string LogErrorToFile(Exception objException, string additionalInf)
        {
            lock (loggingLocker){
            try
            {
                    string chgPath = string.Empty;

                    // On the first call GetLogFilePath sets strLogFilePath. If it fails it returns
                    // an empty string, which WriteErrorLog cannot open, so null comes back.
                    if (strLogFilePath.Equals(String.Empty))
                    {
                        chgPath = GetLogFilePath();
                    }
                    else
                    {
                        if (File.Exists(ErrorLog.strLogFilePath))
                        {
                            // Size cap in bytes. A 200,000-byte file exceeds 181,920, so it is
                            // deleted and the next block recreates it empty; old entries are
                            // dropped, not trimmed.
                            FileInfo fi = new FileInfo(ErrorLog.strLogFilePath);

                            //Delete files when use to big
                            if (fi.Length > 181920)
                            {
                                File.Delete(ErrorLog.strLogFilePath);
                            }
                        }
                        if (!File.Exists(ErrorLog.strLogFilePath))
                        {
                            // Returns false when the path has no directory separator or the directory
                            // cannot be created. Nothing is logged in that case.
                            if (CheckDirectory(ErrorLog.strLogFilePath))
                            {
                                // Creating the empty file here means WriteErrorLog only ever
                                // appends.
                                FileStream objFilestream = new FileStream(strLogFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite);
                                objFilestream.Close();
                            }
                            else
                            {
                                return null;
                            }
                        }
                        chgPath = strLogFilePath;
                    }

                    string r= WriteErrorLog(chgPath, objException, additionalInf);

                    return r;
            }
            catch
            {
                return null;
            }
            }
        }

        /// <summary>
        /// Each moreInfo string is joined onto additionalInf on its own line, so "x" with "a","b"
        /// becomes "x", "a", "b" on three lines of the entry's Info text. Insights.Report runs
        /// before the try, so an exception it throws reaches the caller.
        /// </summary>
        public static string LogError(Exception objException, string additionalInf, params string[] moreInfo)
        {
           
            Dictionary<string, string> atts = new Dictionary<string,string>();
            atts.Add("Additional info", additionalInf);
            Insights.Report(objException, atts, Xamarin.Insights.Severity.Warning);

            try
            {
                // Builds a form-style field list of the device and exception values. Each value
                // goes through URLe, so a null Source or Version becomes an empty value instead of
                // a null.
                string sResult = "";
                string sStack = "";
                if (objException.TargetSite != null)
                {
                    sStack = objException.TargetSite.Name;
                }
                if (moreInfo != null)
                {
                    foreach (string s in moreInfo)
                    {
                        additionalInf += Environment.NewLine + s;
                    }
                }
                // The host name lookup runs inside the try, so a failure here falls through to the
                // catch below.
                string dnsName = Dns.GetHostName();
                sResult += "Application=" + URLe(ApplicationName);
                sResult += "&Platform=" + URLe(Platform);
                sResult += "&Version=" + URLe(Version);
                sResult += "&Source=" + URLe(objException.Source);
                sResult += "&Method=" + URLe(sStack);
                sResult += "&Time=" + URLe(DateTime.Now.ToShortTimeString());
                sResult += "&Date=" + URLe(DateTime.Now.ToShortDateString());
                sResult += "&CodedExtraInfo=" + URLe(additionalInf);
                sResult += "&Error=" + URLe(objException.Message);
                if (objException.StackTrace != null)
                {
                    // Angle brackets in the stack trace, such as those in generic type names, are
                    // replaced with spaces before escaping.
                    sResult += "&StackTrace=" + URLe(objException.StackTrace.Replace("<", " ").Replace(">", " "));
                }
                sResult += "&OSVersion=" + URLe(OSVersion);
                sResult += "&OSName=" + URLe(OSName);
                sResult += "&DeviceID=" + URLe(DeviceID);
                sResult += "&DeviceName=" + URLe(DeviceName);
                sResult += "&Model=" + URLe(Model);
                sResult += "&DNSName=" + URLe(dnsName);
                // The file entry gets the merged additionalInf, so the moreInfo lines appear there
                // too.
                return LogErrorToFile(objException, additionalInf);
            }
            catch (Exception e)
            {
                // If anything in the try throws, two entries are written: the original exception
                // tagged "HttpPost Failed" and the exception from the try tagged "HttpPost Failed
                // 2". Their texts are joined with a blank line. A null from either adds nothing,
                // because string concatenation treats null as empty.
                try{
                string input = LogErrorToFile(objException, "HttpPost Failed");
                string input2 = LogErrorToFile(e, "HttpPost Failed 2");
                return input + Environment.NewLine + Environment.NewLine + input2;
                }catch{return null;}
            }

        }

        /// <summary>
        /// Null becomes an empty string. Other text is percent-escaped by Uri.EscapeUriString, so
        /// "a b" becomes "a%20b".
        /// </summary>
        private static string URLe(String str)
        {
            if(str==null)
                return "";


            return Uri.EscapeUriString(str);
        }
        
        /// <summary>
        /// Sends post as a UTF-8 form body. ContentLength is the byte count, not the character
        /// count, so "é" counts as 2. The request stream is obtained synchronously and only the
        /// write is awaited; a failure there faults the returned Task. When getResponse is true the
        /// response is read to the end and discarded, and any error while reading it is swallowed.
        /// </summary>
        public static async Task MakeWebPOST(string post, string url, Boolean getResponse)
        {

            byte[] data = new UTF8Encoding().GetBytes(post);
            WebRequest httpRequest = WebRequest.Create(url);
            httpRequest.Method = "POST";
            httpRequest.ContentType = "application/x-www-form-urlencoded";
            httpRequest.ContentLength = data.Length;
           
            Stream strmRequest = httpRequest.GetRequestStream();

           
            await strmRequest.WriteAsync(data, 0, data.Length);
            
            strmRequest.Close();

            if (getResponse)
            {
                try
                {
                    StreamReader objResponseStream = new StreamReader(httpRequest.GetResponse().GetResponseStream(), Encoding.ASCII);
                    objResponseStream.ReadToEnd();
                    objResponseStream.Close();
                }
                catch (Exception e)
                {
                }
            }
        }

       

        /// <summary>
        /// Recomputes and stores the default path on every call, replacing any path a caller
        /// assigned to strLogFilePath. It then makes sure the folder and an empty file exist and
        /// returns the path, or an empty string if anything throws.
        /// </summary>
        public static string GetLogFilePath()
        {
            try
            {
                string sDVAFolderPath =GetLocalTempPath();

                // Create Folders that don't exist
                if (!Directory.Exists(sDVAFolderPath))
                {
                    Directory.CreateDirectory(sDVAFolderPath);
                }

                // Set the error log file path
                strLogFilePath = Path.Combine(sDVAFolderPath, "Zu3DLogFile.txt");

                // Check if log file exists
                if (File.Exists(strLogFilePath))
                {
                    return strLogFilePath;
                }

                // If log file does not exist, create directory for the log file
                string strPathName = Path.GetDirectoryName(strLogFilePath);

                // Create log directory
                if (!Directory.Exists(strPathName))
                {
                    Directory.CreateDirectory(strPathName);
                }

                // Create log file
                FileStream objFilestream = new FileStream(strLogFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite);
                objFilestream.Close();
                // End creating log file
                return strLogFilePath;
            }
            catch(Exception e)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Builds the temp folder plus "Zu3D" and uppercases the whole path, so "C:\Temp\" gives
        /// "C:\TEMP\ZU3D". Uppercasing first lets "%USERNAME%" match in any case, and only the
        /// substituted user name keeps its own casing. The folder is created if it is missing.
        /// </summary>
        public static string GetLocalTempPath(){

            string localTempPath =Path.Combine(System.IO.Path.GetTempPath(),"Zu3D");

            localTempPath = localTempPath.ToUpper();
            if (localTempPath.Contains("%USERNAME%"))
            {
                localTempPath = localTempPath.Replace("%USERNAME%", Environment.UserName);
            }


            if (!Directory.Exists(localTempPath))
            {
                Directory.CreateDirectory(localTempPath);
            }

            return localTempPath;



        }

        #endregion

            #region Private Methods --  streamwriter utility
            /// <summary>
        /// Write content to error log file
        ///
        /// </summary>
        /// <param name="objException"></param>
        /// <returns></returns>
        private static string WriteErrorLog(string strPathName, Exception objException, string additionalInf)
        {
            // The true argument opens the file for appending, so each entry follows the earlier
            // ones. An exception from opening the file or from writing returns null instead of
            // propagating.
            try
            {
                StreamWriter sw = new StreamWriter(strPathName, true);
                string data = CreateErrorLog(objException, additionalInf);
                sw.Write(data);
                sw.Close();

                return data;
            }
            catch (Exception exc2)
            {
                return null;
            }

        }

        /// <summary>
        /// Builds the same text as a file entry without writing it anywhere. StringWriter keeps its
        /// buffer after Close, so ToString still returns the text.
        /// </summary>
        public static string CreateErrorLog(Exception objException, string additionalInf)
        {
            StringWriter strWriter = new StringWriter();
            createErrorLog(strWriter, objException, additionalInf);
            strWriter.Flush();
            strWriter.Close();

            return strWriter.ToString();
        }
        /// <summary>
        /// Creates the erro rlog message
        ///
        /// </summary>
        /// <param name="objException"></param>
        private static void createErrorLog(StringWriter sw, Exception objException, string additionalInf)
        {
            // Starts as null, and the first += treats null as empty. If a process query throws
            // partway through, the fields gathered so far are kept; if none were gathered,
            // WriteLine(null) prints an empty line.
            string sexstr = null;
            try
            {
                Process p = Process.GetCurrentProcess();
                string intGDIHandles = GetGuiResources(p.Handle, 0).ToString();
                sexstr += "  -  GDICount: " + intGDIHandles;

                string sProcName = p.ProcessName;
                // Working sets are printed in kilobytes, so 52,428,800 bytes gives 51200. VmemSize
                // below stays in bytes.
                string sWorkingSet = (p.WorkingSet64 / 1024).ToString();
                string sPeakWorkingSet = (p.PeakWorkingSet64 / 1024).ToString();
                sexstr += "  -  ProcName: " + sProcName;
                sexstr += "  -  WorkingSet: " + sWorkingSet;
                sexstr += "  -  PeakWorkingSet: " + sPeakWorkingSet;

                sexstr += "  -  Version: Windows " + Version;
                sexstr += "  -  OS: " + Environment.OSVersion.VersionString;
                sexstr += "  -  VmemSize: " + p.VirtualMemorySize64;
            }
            catch (Exception e)
            {
                var message = e.Message;

            }
                try
                {
                    string sError = "";
                    string sStack = "";
                    string methodname = "";
                    // A null exception throws at this first access. The catch swallows it and
                    // leaves the writer empty, so the entry is an empty string.
                    if (objException.Source != null)
                    {
                        sError = objException.Source.ToString().Trim();;
                    }
                    if (objException.TargetSite != null)
                    {
                        methodname = objException.TargetSite.Name.ToString();
                    }
                    if (objException.StackTrace != null)
                    {
                        sStack = objException.StackTrace.ToString().Trim();
                    }
                    // Create header error log message
                    if (additionalInf != null)
                        sw.WriteLine("Info          : " + additionalInf);
                    sw.WriteLine("Source        : " + sError);
                    sw.WriteLine("Method        : " + methodname);
                    sw.WriteLine("Date        : " + System.DateTime.Now.ToShortDateString());
                    sw.WriteLine("Time        : " + System.DateTime.Now.ToLongTimeString());
                    // The host name is looked up again for every entry. If the lookup throws, the
                    // rest of the entry is skipped, but the lines already written stay in the
                    // writer.
                    sw.WriteLine("Computer    : " + Dns.GetHostName().ToString());

                    // end of create header error log message
                    // Create exception error log message
                    if (objException.Message != null)
                        sw.WriteLine("Error        : " + objException.Message.ToString().Trim());
                    if (objException.TargetSite != null)
                    {
                        if (objException.TargetSite != null)
                            sw.WriteLine("Targetsite : " + objException.TargetSite.Name);
                    }
                    // Details of the inner exception are written twice: summarized on these lines,
                    // and again as a full entry after the separator.
                    if (objException.InnerException != null)
                    {
                        if (objException.InnerException.Message != null)
                            sw.WriteLine("Inner Exception        : " + objException.InnerException.Message.ToString().Trim());
                        if (objException.InnerException.StackTrace != null)
                            sw.WriteLine("Inner Stack Trace      : " + objException.InnerException.StackTrace.ToString().Trim());
                        if (objException.InnerException.TargetSite != null)
                        {
                            sw.WriteLine("Inner Targetsite : " + objException.InnerException.TargetSite.Name);
                        }

                    }

                    sw.WriteLine("Stack Trace    : " + sStack);
                    // End of Create exception error log message
                    // Create seperator for next Message
                    sw.WriteLine(sexstr);

                    // Marks the end of each entry in the file.
                    sw.WriteLine("^^-------------------------------------------------------------------^^");
                    if (objException.InnerException != null)
                    {
                    sw.WriteLine("INNER EXCEPTION");
                        // Recursion walks the InnerException chain, so an exception with two
                        // nested inners yields three entries. Each nested entry follows an "INNER
                        // EXCEPTION" line and has an empty Info line, because "" is not null.
                        createErrorLog(sw, objException.InnerException, "");
                    }

                }
                catch
                {
                }
        }


        /// <summary>
        /// Check Directory
        /// </summary>
        /// <returns></returns>
        private static bool CheckDirectory(string strLogPath)
        {
            try
            {
                int intLastIndexOf;

                // Searches for the last directory separator in the string
                intLastIndexOf = strLogPath.Trim().LastIndexOf(Path.DirectorySeparatorChar);
                // For "C:\Temp\Zu3D\log.txt" the last separator gives "C:\Temp\Zu3D", which is
                // created if it does not exist. Only Path.DirectorySeparatorChar is searched for.
                string dirToWriteTo = strLogPath.Trim().Substring(0, intLastIndexOf);
                if (!Directory.Exists(dirToWriteTo))
                {
                    Directory.CreateDirectory(dirToWriteTo);
                }

                return true;
            }
            catch (Exception ex)
            {
                return false;
            }

        }




        /// <summary>
        /// Sends the report with empty user details and takes the asynchronous path.
        /// </summary>
        public static void EmailLogFile()
        {
            EmailLogFile(true, "","","");
        }

        public static void EmailLogFile(Boolean async, string name, string email, string comments)
        {
            // The lock is held for the whole send, so no entry is appended while SendEmail reads
            // the file. A LogError on another thread waits until the send has started and the lock
            // is released.
            lock (loggingLocker)
            {
                String body = "Error Report Attached\r\n\r\n" +
                    "User: " + name + "\r\n" +
                    "Email: " +  email + "\r\n" +
                    "Comments: " + comments + "\r\n";
                SendEmail(Platform + " Zu3D Error Log - ", body,async);
            }
        }

        /// <summary>
        /// Fixed as "Windows". It is used in LogError's field list and in the email subject, which
        /// becomes "Windows Zu3D Error Log - ".
        /// </summary>
        private static string Platform
        {
            get
            {
                     return "Windows";
            }
        }

       

        public static void SendEmail(string Subject, string Message, Boolean async)
        {
            // report defaults to true, so the completion handler is attached.
            SendEmail(Subject,Message,async, true);
        }

        public static void SendEmail(string Subject, string Message, Boolean async,Boolean report)
        {
            TalvoVio wp = new TalvoVio();

            // GetLogFilePath resets strLogFilePath to the default path and creates the file if it
            // is missing, so FileMode.Open finds it. If that call returns an empty string, the
            // FileStream constructor throws and the exception leaves SendEmail. The whole file is
            // loaded into one array sized from Length.
            FileStream fStream = new FileStream(GetLogFilePath(), FileMode.Open, FileAccess.Read);
            int fileLen = (int)fStream.Length;
            Byte[] fileData = new Byte[fileLen];
           fStream.Read(fileData, 0, fileLen);
            fStream.Close();

                if (report)
                {
                    wp.SendProgramErrorLogEmailCompleted += new SendProgramErrorLogEmailCompletedEventHandler(thisZu3DWebService_SendProgramErrorLogEmailCompleted);
                }

            // Each upload is named "errorReport" plus a new GUID, so repeated sends get distinct
            // names.
            string pathNamePart = "errorReport";
            pathNamePart += System.Guid.NewGuid().ToString();
            // When async is false the blocking call is made. When it is true the Async variant is
            // started, and its outcome arrives through the completed event if report attached the
            // handler.
            if (!async)
            {
                wp.SendProgramErrorLogEmail(fileData, pathNamePart, Message, Subject);
            }
            else
            {
                wp.SendProgramErrorLogEmailAsync(fileData, pathNamePart, Message, Subject);
            }
          
        }


        static void thisZu3DWebService_SendProgramErrorLogEmailCompleted(object sender, SendProgramErrorLogEmailCompletedEventArgs e)
        {

            // Treats either a raised error or a false Result as a failure and records it through
            // LogError. When only Result is false, e.Error is null and is passed on unchanged.
            if (e.Error != null || !e.Result)
            {

                string errorString = "Error sending error log.\r\n " +
                       "This is possibly because you are not connected to the internet or " +
                       "your proxy server settings may be incorrect.  You can change these under" +
                       " 'Settings->Network Settings'." + "\r\n" +
                       "Please contact support for more information: ";

                if (e.Error != null)
                {
                   errorString += e.Error.Message;
                }
                else
                {
                     errorString += "Server Error. Please try again later.";
                }

                ErrorLog.LogError(e.Error, "Error sending error log");

            }      
        }

    
     /// <summary>
     /// Logs the error from a completed asynchronous operation through LogError; a completion
     /// without an error does nothing. UserState is cast to string, so it must be a string or null.
     /// </summary>
     private static void SendCompletedCallback(object sender, AsyncCompletedEventArgs e)
        {
            // Get the unique identifier for this asynchronous operation.
            string token = (string)e.UserState;

            if (e.Error != null)
            {
                ErrorLog.LogError(e.Error, "SendCompletedCallback");
            }
        }

        /// <summary>
        /// Returns at once while outputtingEnabled is false, its initial value.
        /// </summary>
        public static void Output(string name, object value)
        {
            if (!outputtingEnabled)
            {
                return;
            }
        }
    
#endregion


     }
}
