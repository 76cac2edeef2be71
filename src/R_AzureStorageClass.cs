/*
 * Wraps Azure Blob Storage so callers can list or download blobs, delete a blob and upload a file
 * or byte array into a named container, with the connection string read from a key=value
 * credential file. Each public operation checks its parameter object, then calls
 * R_InitialStorageClient, which builds one BlobServiceClient on first use and keeps it in a field
 * for every later call. The operations then look up or create a container client. Errors are
 * gathered in an R_Exception instead of being thrown where they occur; each method logs them and
 * calls ThrowExceptionIfErrors at its end, so validation failures and SDK exceptions reach the
 * caller the same way. The constructor enables TLS 1.2 for the process before any client is made.
 */
using Azure;
using Azure.Storage;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Sas;
using R_Common;
using R_CloudStorageCommon;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace R_AzureStorage
{
    /// <summary>
    /// Holds one R_LoggerBase shared by all code here; the private constructor blocks instances, so
    /// the static Log property is the only way in.
    /// </summary>
    public class Logger
    {
        static private R_LoggerBase loLogger;

        private Logger()
        {

        }

        /// <summary>
        /// Runs once, before Log is first read, so every caller of Log gets the same logger
        /// instance.
        /// </summary>
        static Logger()
        {
            loLogger = new R_LoggerBase(typeof(Logger));
        }

        public static R_LoggerBase Log
        {
            get
            {
                return loLogger;
            }
        }

    }
    /// <summary>
    /// Implements both storage interfaces over a single cached service client; the read, delete and
    /// save methods each initialise that client themselves, but the batch R_CreateBucket needs
    /// R_InitialStorageClient to have been called before it.
    /// </summary>
    public class R_AzureStorageClass : R_ICloudStorage, R_IBatchCoudStorage
    {
        private const string C_CREDENTIAL_CONNECTION_STRING = "StorageConnection";
/// <summary>
/// Null until R_InitialStorageClient succeeds, and null again after Dispose; once set it is reused,
/// so a later call with a different credential file still talks to the first account.
/// </summary>
private BlobServiceClient _oBlobServiceClient;
/// <summary>
/// Set only by the batch R_CreateBucket; read, delete and save work on local container clients and
/// never use it.
/// </summary>
private BlobContainerClient _oBatchBlobContainerClient;

        public R_AzureStorageClass() 

        {
            _SetSSL();

        }
        /// <summary>
        /// ORs Tls12 into the existing protocol flags, so protocols already enabled stay enabled;
        /// ServicePointManager is static, so this affects every HTTP connection in the process, not
        /// just this instance.
        /// </summary>
        private static void _SetSSL() 
	    {
        System.Net.ServicePointManager.Expect100Continue = true;
        System.Net.ServicePointManager.SecurityProtocol |=
            System.Net.SecurityProtocolType.Tls12;
    }
        /// <summary>
        /// Returns at once when a client already exists. Otherwise it checks in order: a blank path
        /// gives Err03, a missing file gives Err04, and a file with no StorageConnection entry
        /// gives Err04 again with a different message. Exceptions from reading the file or from the
        /// client constructor, such as a malformed connection string, are collected too, and
        /// everything is thrown at the end.
        /// </summary>
        void R_IBatchCoudStorage.R_InitialStorageClient(string pcCredentialFile)
        {
            R_Exception loError = new R_Exception();

            try
            {
                if (_oBlobServiceClient == null)
                {

                    Logger.Log.Debug("Credential File Validation");

                    if (string.IsNullOrWhiteSpace(pcCredentialFile))
                    {
                        loError.Add("Err03", "Please set Credential File First");
                    }
                    else if (File.Exists(pcCredentialFile) == false)
                    {
                        loError.Add("Err04", "Credential File not Exists");
                    }
                    else
                    {
                        string lcConnectionString = GetSetting(pcCredentialFile, C_CREDENTIAL_CONNECTION_STRING);

                        if (string.IsNullOrWhiteSpace(lcConnectionString) == true)
                        {
                            loError.Add("Err04", "Credential File not valid");
                        }
                        else
                        {
                            Logger.Log.Debug("Instantiate Blob Storage Service Client");

                            // Trimming removes the blank that GetSetting keeps after '=' and any
                            // trailing spaces before the line end.
                            _oBlobServiceClient = new BlobServiceClient(lcConnectionString.Trim());
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                loError.Add(ex);
            }

            if (loError.Haserror)
            {
                Logger.Log.Info("_InitialStorageClient Error");
                Logger.Log.Error(loError);
            }

            // Because this throws on any error, callers that carry on past this call can rely on
            // _oBlobServiceClient being set.
            loError.ThrowExceptionIfErrors();


        }
        /// <summary>
        /// Reads the whole file as text (a UTF-8 BOM is skipped) and splits it into lines on CR and LF.
        /// </summary>
        private string GetSetting(string pcIniFile, string sName)
        {
            string[] _Lines = File.ReadAllText(pcIniFile).Split('\r', '\n');

            // Lines are checked in file order and the first match wins. Splitting CRLF text leaves
            // empty strings between CR and LF, but these have no '=' and are skipped. A connection
            // string that contains '=' itself, such as "StorageConnection=A=1;B=2", still yields
            // "A=1;B=2", because only the first '=' splits the line.
            foreach (string str in _Lines)
            {
                // A line matches when the name before its first '=' is the setting name, blanks
                // around it ignored. The value is everything after that '=', so
                // "StorageConnection= abc" yields " abc", which the caller trims.
                int lnSeparator = str.IndexOf("=");
                if (lnSeparator >= 0 && str.Substring(0, lnSeparator).Trim() == sName)
                    return str.Substring(lnSeparator + 1);
            }

            // No matching line gives an empty string, which R_InitialStorageClient reports as an
            // invalid credential file.
            return string.Empty;

        }

        /// <summary>
        /// Needs a prior R_InitialStorageClient call, else Err02B. The container client is stored
        /// in the field whether the container already existed or was just created. An existing
        /// container keeps its current access level; the requested access is applied only when the
        /// container is created.
        /// </summary>
        void R_IBatchCoudStorage.R_CreateBucket(string pcContainerName, R_ECloudStorageDirectoryAccess poDirectoryAccess)
        {
            R_Exception loError = new R_Exception();

            try
            {
                if (this._oBlobServiceClient == null)
                {
                    loError.Add("Err02B", "Internal Error, Storage service Client not created");
                }
                else
                {
                    Logger.Log.Debug("Cloud Storage Directory Validation");

                    if (string.IsNullOrWhiteSpace(pcContainerName))
                    {
                        loError.Add("Err05", "Please set Cloud Storage Directory First");

                    }
                    else
                    {
                        Logger.Log.Debug("Create Blob Storage Container");

                        this._oBatchBlobContainerClient = _oBlobServiceClient.GetBlobContainerClient(pcContainerName);

                        if ((this._oBatchBlobContainerClient.Exists()).Value == false)
                        {
                            PublicAccessType loaccess;

                            // Object maps to Blob, which lets anyone read single blobs but not
                            // list the container; None and any other value give a private
                            // container.
                            switch (poDirectoryAccess)
                            {
                                case R_ECloudStorageDirectoryAccess.None:
                                    loaccess = PublicAccessType.None;
                                    break;
                                case R_ECloudStorageDirectoryAccess.Object:
                                    loaccess = PublicAccessType.Blob;
                                    break;
                                default:
                                    loaccess = PublicAccessType.None;
                                    break;
                            }


                            // The SDK returns a Response wrapping the client, and the assignment
                            // uses its implicit conversion to BlobContainerClient.
                            this._oBatchBlobContainerClient = _oBlobServiceClient.CreateBlobContainer(pcContainerName, loaccess);

                        }
                    }
                }

            }
            catch (Exception ex)
            {
                loError.Add(ex);
            }

            if (loError.Haserror)
            {
                Logger.Log.Info("_CreateBucket Error");
                Logger.Log.Error(loError);
            }

            loError.ThrowExceptionIfErrors();


        }

        /// <summary>
        /// Does the same work as the batch R_CreateBucket but returns the container client instead
        /// of storing it, and does not check the service client, so it depends on the caller having
        /// run R_InitialStorageClient first, as R_SaveFileToCloudStorage does. A blank container
        /// name is reported as Err05 and thrown from here.
        /// </summary>
        private BlobContainerClient _CreateBucket(string pcContainerName, R_ECloudStorageDirectoryAccess poDirectoryAccess)
        {
            R_Exception loError = new R_Exception();
            BlobContainerClient loBatchBlobContainerClient = null;

            try
            {
                Logger.Log.Debug("Cloud Storage Directory Validation");

                if (string.IsNullOrWhiteSpace(pcContainerName))
                {
                    loError.Add("Err05", "Please set Cloud Storage Directory First");

                }
                else
                {
                    Logger.Log.Debug("Create Blob Storage Container");

                    loBatchBlobContainerClient = _oBlobServiceClient.GetBlobContainerClient(pcContainerName);

                    if ((loBatchBlobContainerClient.Exists()).Value == false)
                    {
                        PublicAccessType loaccess;

                        switch (poDirectoryAccess)
                        {
                            case R_ECloudStorageDirectoryAccess.None:
                                loaccess = PublicAccessType.None;
                                break;
                            case R_ECloudStorageDirectoryAccess.Object:
                                loaccess = PublicAccessType.Blob;
                                break;
                            default:
                                loaccess = PublicAccessType.None;
                                break;
                        }


                        loBatchBlobContainerClient = _oBlobServiceClient.CreateBlobContainer(pcContainerName, loaccess);

                    }
                }

            }
            catch (Exception ex)
            {
                loError.Add(ex);
            }

            if (loError.Haserror)
            {
                Logger.Log.Info("_CreateBucket Error");
                Logger.Log.Error(loError);
            }

            loError.ThrowExceptionIfErrors();

            // Reached only when no error was recorded, since the throw above comes first, so the
            // returned client is never the initial null.
            return loBatchBlobContainerClient;

        }

        #region "IDisposable Support"
        /// <summary>
        /// Set on the first Dispose call; later calls skip clearing the references.
        /// </summary>
        private bool disposedValue;

        // IDisposable
        protected virtual void Dispose(bool disposing)
        {
            // Disposal only drops the two client references. A later operation still works,
            // because R_InitialStorageClient sees the null field and builds a new client.
            if (!disposedValue)
            {
                if (disposing)
                {
                    // dispose managed state (managed objects).
                    if (_oBlobServiceClient != null)
                    {
                        _oBlobServiceClient = null;
                    }

                    if (_oBatchBlobContainerClient != null)
                    {
                        _oBatchBlobContainerClient = null;
                    }
                }

            }
            this.disposedValue = true;
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion

        /// <summary>
        /// Handles three cases. If FileName is blank and JustUrl is true, it lists every blob in
        /// the container by name and URL, without data. If FileName is blank and JustUrl is false,
        /// it fails with Err01. If FileName is set, it returns that one blob, downloading its bytes
        /// unless JustUrl is true. A named blob that does not exist gives an empty list, not an
        /// error.
        /// </summary>
        public List<R_CloudReadResult> R_ReadFileCloudStorage(R_CloudReadParameter poReadParameter)
        {
            List<R_CloudReadResult> loResult = default;

            //Variable For BlobContainerClient
            BlobContainerClient loBlobContainerClient = default;

            //Variable To Read Storage Object
            BlobClient loBlobClient = default;

            R_Exception loError = new R_Exception();

            try
            {
                //Initial Result
                loResult = new List<R_CloudReadResult>();

                Logger.Log.Info("R_ReadFileStorage Start");

                Logger.Log.Debug("File Name Validation");

                //Validate /Assign Param
                string lcFileName = "";

                //Validate File Name
                if (string.IsNullOrWhiteSpace(value: poReadParameter.OptionalParameter.FileName) == true)
                {
                    if (poReadParameter.OptionalParameter.JustUrl == false)
                    {
                        loError.Add("Err01", "Please set File Name if you want download data not just Url");
                        // The jump leaves the try, running its finally, and goes straight to error
                        // logging and the throw, so callers never receive the partly built result.
                        goto EndBlock;
                    }
                }
                else
                {
                    lcFileName = poReadParameter.OptionalParameter.FileName;
                }

                bool llJustUrl = poReadParameter.OptionalParameter.JustUrl;


                //Call _InitialStorageClient
                ((R_IBatchCoudStorage)this).R_InitialStorageClient(pcCredentialFile: poReadParameter.CredentialFile);


                Logger.Log.Debug("Cloud Storage Directory Validation");

                //Validate Directory Parameter
                if (string.IsNullOrWhiteSpace(value: poReadParameter.CloudStorageDirectory) == true)
                {
                    loError.Add("Err05", "Please set Cloud Storage Directory First");
                    goto EndBlock;
                }

                R_CloudReadResult loResultTemp;


                // The directory name is trimmed before use, but the file name is used exactly as
                // given.
                string lcBatchContainer = poReadParameter.CloudStorageDirectory.Trim();

                //Get Blob Storage Container
                Logger.Log.Debug("Get Blob Storage Container");


                // Exists is a request to the service; a missing container is reported as Err06
                // rather than left to fail in the listing or download below.
                loBlobContainerClient = _oBlobServiceClient.GetBlobContainerClient(lcBatchContainer);
                // Validate Container Exist or Not
                if (loBlobContainerClient.Exists().Value == false)
                {
                    loError.Add("Err06", "Cloud Storage Directory Not Valid");
                    goto EndBlock;
                }


                // Initial BlobClient Object
                Logger.Log.Debug("Get Blob Object");

                if (string.IsNullOrWhiteSpace(lcFileName))
                {
                    // Every Loop, Get Blob Object and Read
                    foreach (BlobItem bi in loBlobContainerClient.GetBlobs())
                    {


                        //Get Object Reference
                        loBlobClient = loBlobContainerClient.GetBlobClient(bi.Name);

                        // Checks each listed blob again with one extra request per blob, so a blob
                        // deleted between the listing and this check is left out of the result.
                        if (loBlobClient.Exists() == true)
                        {
                            loResult.Add(new R_CloudReadResult
                            {
                                FileName = loBlobClient.Name,

                                Url = loBlobClient.Uri.AbsoluteUri

                            });

                        }

                    }


                }
                else
                {

                    //Get Object Reference
                    loBlobClient = loBlobContainerClient.GetBlobClient(lcFileName);
                    if (loBlobClient.Exists() == true)
                    {
                        loResultTemp = new R_CloudReadResult
                        {
                            FileName = loBlobClient.Name,
                            Url = loBlobClient.Uri.AbsoluteUri
                        };

                        // With JustUrl true only the name and URL are returned, so no blob content
                        // is transferred.
                        if (!llJustUrl)
                        {
                            // Create a MemoryStream to store the blob content
                            using (MemoryStream memoryStream = new MemoryStream())
                            {
                                // Download the blob data to the MemoryStream
                                loBlobClient.DownloadTo(memoryStream);

                                // Convert the MemoryStream to a byte array
                                if (memoryStream.Length > 0)
                                {
                                    // A zero-length blob leaves Data unassigned rather than
                                    // setting an empty array.
                                    loResultTemp.Data = memoryStream.ToArray();
                                }

                            }
                        }

                        loResult.Add(loResultTemp);


                    }
                }
                Logger.Log.Info(" R_ReadFileStorage Success");

            }
            catch (Exception ex)
            {
                loError.Add(ex);
            }
            finally
            {
                if (loBlobClient != default)
                    loBlobClient = null;

                if (loBlobContainerClient != default)
                    loBlobContainerClient = null;
            }

        EndBlock:
            if (loError.Haserror)
            {
                Logger.Log.Info(" R_ReadFileStorage Error");
                Logger.Log.Error(loError);
            }

            Logger.Log.Info(" R_ReadFileStorage End");

            // Any recorded error, including a jump from the validation steps, is thrown here, so
            // the list is returned only on full success.
            loError.ThrowExceptionIfErrors();

            return loResult;

        }
        /// <summary>
        /// Returns true when the blob existed and was deleted, and false when it did not exist. A
        /// blank file name (Err01), a blank directory (Err05), a missing container (Err06),
        /// credential problems and service failures are thrown instead of returning false. The file
        /// name is checked before the credential file.
        /// </summary>
        public bool R_DeleteFileCloudStorage(R_CloudDeleteParameter poDeleteParameter)
        {
            bool llResult = default;

            //Variable For BlobContainerClient
            BlobContainerClient loBlobContainerClient = default;
            BlobClient loBlobClient = default;

            R_Exception loError = new R_Exception();

            try
            {
                //initial result
                llResult = false;

                Logger.Log.Info("R_DeleteFileStorage Start");

                Logger.Log.Debug("File Name Validation");

                if (string.IsNullOrWhiteSpace(poDeleteParameter.FileName) == true)
                {
                    loError.Add("Err01", "Please set File Name First");
                    goto EndBlock;
                }

                string lcFileName = poDeleteParameter.FileName;

                //Call _InitialStorageClient
                ((R_IBatchCoudStorage)this).R_InitialStorageClient(poDeleteParameter.CredentialFile);

                Logger.Log.Debug("Cloud Storage Directory Validation");

                if (string.IsNullOrWhiteSpace(poDeleteParameter.CloudStorageDirectory) == true)
                {
                    loError.Add("Err05", "Please set Cloud Storage Directory First");
                    goto EndBlock;
                }



                string lcBatchContainer = poDeleteParameter.CloudStorageDirectory.Trim();


                //Get Blob Storage Container
                Logger.Log.Debug("Get Blob Storage Container");


                loBlobContainerClient = _oBlobServiceClient.GetBlobContainerClient(lcBatchContainer);

                // Validate Container Exist or Not
                if (loBlobContainerClient.Exists().Value == false)
                {
                    loError.Add("Err06", "Cloud Storage Directory Not Valid");
                    goto EndBlock;
                }


                // Initial BlobClient Object
                Logger.Log.Debug("Get and Delete Blob Object");

                //Get Object Reference
                loBlobClient = loBlobContainerClient.GetBlobClient(lcFileName);

                // DeleteIfExists returns a Response wrapping a bool, so a missing blob is not an
                // exception here.
                llResult = loBlobClient.DeleteIfExists().Value;

                Logger.Log.Info(" R_DeleteFileStorage Success");

            }
            catch (Exception ex)
            {
                loError.Add(ex);
            }

            finally
            {
                if (loBlobClient != default)
                    loBlobClient = null;

                if (loBlobContainerClient != default)
                    loBlobContainerClient = null;
            }

        EndBlock:
            if (loError.Haserror)
            {
                Logger.Log.Info(" R_DeleteFileStorage Error");
                Logger.Log.Error(loError);
            }

            Logger.Log.Info(" R_DeleteFileStorage End");

            loError.ThrowExceptionIfErrors();

            return llResult;
        }
        /// <summary>
        /// Exactly one source must be set: the UploadFile path or the UploadData bytes. Neither
        /// gives Err01a and both give Err01b. The blob name is SaveAs, or for a file upload the
        /// file-name part of the path; a data upload without SaveAs fails with Err02b. All of these
        /// checks run before the credential file is read. The container is created if missing, an
        /// existing blob with the same name is overwritten, and the result carries the blob URL.
        /// </summary>
        public R_CloudSaveResult R_SaveFileToCloudStorage(R_CloudSaveParameter poSaveParameter)
        {
            string lcFileName = default;


            R_CloudSaveResult loResult = default;

            //Variable For BlobContainerClient
            BlobContainerClient loBlobContainerClient = default;
            BlobClient loBlobClient = default;


            R_Exception loError = new R_Exception();

            try
            {
                //Initial Result
                loResult = new R_CloudSaveResult
                {
                    UrlResult = ""
                };

                Logger.Log.Info("R_SaveFileToStorage Start");

                Logger.Log.Debug("Upload File Validation");

                if (string.IsNullOrWhiteSpace(poSaveParameter.UploadFile) == true &&
                    poSaveParameter.UploadData == null)
                {
                    loError.Add("Err01a", "Please set Upload File or Upload Data First");
                    goto EndBlock;
                }

                if (string.IsNullOrWhiteSpace(poSaveParameter.UploadFile) == false &&
                    poSaveParameter.UploadData != null)
                {
                    loError.Add("Err01b", "Please setting choose only one, Upload File or Upload Data");
                    goto EndBlock;
                }


                //Validate Variabel

                if (string.IsNullOrWhiteSpace(poSaveParameter.UploadFile) == false)
                {

                    if (File.Exists(poSaveParameter.UploadFile) == false)
                    {
                        loError.Add("Err02a", "Upload File not Exists");
                        goto EndBlock;
                    }

                    // The trimmed path is what gets uploaded later; the existence check above used
                    // the path as given.
                    lcFileName = poSaveParameter.UploadFile.Trim();

                }


                Logger.Log.Debug("Save As Validation");

                string lcSaveAs;
                if (!string.IsNullOrWhiteSpace(poSaveParameter.SaveAs))
                {
                    lcSaveAs = poSaveParameter.SaveAs;
                }
                else
                {
                    if (!string.IsNullOrWhiteSpace(poSaveParameter.UploadFile))
                    {
                        // For UploadFile "C:\data\in\report.csv" with no SaveAs, the blob is named
                        // "report.csv".
                        lcSaveAs = Path.GetFileName(poSaveParameter.UploadFile);
                    }
                    else
                    {
                        loError.Add("Err02b", "Please Fill 'Save As' for Upload Data Setting");
                        goto EndBlock;
                    }

                }



                //Call _InitialStorageClient
                ((R_IBatchCoudStorage)this).R_InitialStorageClient(poSaveParameter.CredentialFile);


                //Call _CreateBucket

                //Converted loOptionalParam to oDirectoryAccess
                //If loOptionalParam not exist or none, then private
                loBlobContainerClient = _CreateBucket(poSaveParameter.CloudStorageDirectory,
                                                poSaveParameter.OptionalParameter.DirectoryAccess);

                //"Save File To Storage" 
                Logger.Log.Debug("Prepare Blob Storage Upload");

                // A SaveAs containing '/', such as "in/report.csv", becomes a blob name with a
                // slash, which Azure tools show as a virtual folder.
                loBlobClient = loBlobContainerClient.GetBlobClient(lcSaveAs);



                if (string.IsNullOrWhiteSpace(poSaveParameter.UploadFile) == false)
                {


                    Logger.Log.Debug("Upload File");

                    // The overwrite flag true replaces an existing blob of the same name instead
                    // of failing.
                    loBlobClient.Upload(lcFileName, true);

                }
                else
                {
                    Logger.Log.Debug("Upload Data");



                    // Upload the blob
                    using (Stream stream = new MemoryStream(poSaveParameter.UploadData))
                    {
                        // The stream reads UploadData from its start, and the overwrite flag is
                        // true here as well, so the same replace rule applies to data uploads.
                        loBlobClient.Upload(stream, true);
                    }

                }


                Logger.Log.Info("Get Upload Url");

                // UrlResult stays empty if any earlier step fails, but in that case the method
                // throws instead of returning the result.
                loResult.UrlResult = loBlobClient.Uri.AbsoluteUri;

                Logger.Log.Info("R_SaveFileToStorage Success");

            }
            catch (Exception ex)
            {
                loError.Add(ex);
            }
            finally
            {
                if (loBlobClient != default)
                    loBlobClient = null;

                if (loBlobContainerClient != default)
                    loBlobContainerClient = null;
            }

        EndBlock:
            if (loError.Haserror)
            {
                Logger.Log.Info("R_SaveFileToStorage Error");
                Logger.Log.Error(loError);
            }

            Logger.Log.Info("R_SaveFileToStorage End");

            // Thrown errors cover both the validation jumps to EndBlock and exceptions caught
            // above, so a returned result always holds a URL.
            loError.ThrowExceptionIfErrors();

            return loResult;

        }
    }
}
