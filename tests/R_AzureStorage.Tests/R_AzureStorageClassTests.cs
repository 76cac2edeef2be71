/*
 * Checks R_AzureStorageClass end to end against the local storage emulator named by the
 * development storage connection string. Each test instance gets its own temp folder holding a
 * credential file and an upload file, and its own container name, so tests do not share blobs;
 * Dispose removes the folder. Small builders produce save and read parameters, _Save runs one save
 * on a fresh disposable instance, and _AssertError checks that a job throws an R_Exception whose
 * message carries a given code and text. The last tests feed invalid parameters one fault at a
 * time to show each error code.
 */
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using R_CloudStorageCommon;
using R_Common;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace R_AzureStorage.Tests
{
    /// <summary>
    /// Runs each job through R_AzureStorageClass against Azurite on 127.0.0.1:10000, which test.sh starts.
    /// </summary>
    public class R_AzureStorageClassTests : IDisposable
    {
        /// <summary>
        /// Has a space after the first '=' and a CRLF ending;
        /// CredentialFile_SettingIsFoundInEveryLayout varies both. The value after the key is the
        /// standard development storage connection string.
        /// </summary>
        private const string C_CONNECTION = "StorageConnection= UseDevelopmentStorage=true\r\n";
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets a fresh folder.
        /// </summary>
        private readonly string _cFolder = Directory.CreateTempSubdirectory("R_AzureStorage").FullName;
        private readonly string _cCredentialFile;
        private readonly string _cUploadFile;
        /// <summary>
        /// "c" plus 32 lowercase hex digits keeps the name within the container rules of lowercase
        /// letters and digits, 3 to 63 characters, starting with a letter or digit; the "p" variant
        /// below is 34 characters.
        /// </summary>
        private readonly string _cContainer = "c" + Guid.NewGuid().ToString("N");

        public R_AzureStorageClassTests()
        {
            _cCredentialFile = _WriteFile("Credential.ini", C_CONNECTION);
            _cUploadFile = _WriteFile("upload.txt", "hello azurite");
        }

        public void Dispose() => Directory.Delete(_cFolder, true);

        private string _WriteFile(string pcName, string pcText)
        {
            string lcPath = Path.Combine(_cFolder, pcName);
            File.WriteAllText(lcPath, pcText);
            return lcPath;
        }

        /// <summary>
        /// Defaults to None, a private container.
        /// </summary>
        private R_CloudSaveParameter _SaveFile(R_ECloudStorageDirectoryAccess poAccess = R_ECloudStorageDirectoryAccess.None) => new R_CloudSaveParameter
        {
            CredentialFile = _cCredentialFile,
            CloudStorageDirectory = _cContainer,
            UploadFile = _cUploadFile,
            OptionalParameter = { DirectoryAccess = poAccess }
        };

        /// <summary>
        /// Leaves UploadFile unset, so the bytes go up under the SaveAs name.
        /// </summary>
        private R_CloudSaveParameter _SaveData(string pcSaveAs, byte[] paData) => new R_CloudSaveParameter
        {
            CredentialFile = _cCredentialFile,
            CloudStorageDirectory = _cContainer,
            UploadData = paData,
            SaveAs = pcSaveAs
        };

        /// <summary>
        /// pcFileName null with plJustUrl true asks for a listing; null with false is the Err01
        /// case.
        /// </summary>
        private R_CloudReadParameter _Read(string pcFileName, bool plJustUrl = false) => new R_CloudReadParameter
        {
            CredentialFile = _cCredentialFile,
            CloudStorageDirectory = _cContainer,
            OptionalParameter = { FileName = pcFileName, JustUrl = plJustUrl }
        };

        /// <summary>
        /// Each save uses and disposes its own instance, so later reads on another instance show
        /// the blob was stored.
        /// </summary>
        private string _Save(R_CloudSaveParameter poParameter)
        {
            using R_ICloudStorage loStorage = new R_AzureStorageClass();
            return loStorage.R_SaveFileToCloudStorage(poParameter).UrlResult;
        }

        /// <summary>
        /// Message joins every code and text pair by newline, so Contains finds one error even when
        /// the input breaks more rules.
        /// </summary>
        private static void _AssertError(string pcError, Action poJob)
        {
            R_Exception loException = Assert.Throws<R_Exception>(poJob);
            Assert.Contains(pcError, loException.Message);
        }

        [Fact]
        public void Save_UploadsFileOrDataIntoNewContainerAndReturnsUrl()
        {
            // For UploadFile the blob is named after the file's name without its folder.
            Assert.EndsWith($"/{_cContainer}/upload.txt", _Save(_SaveFile()));
            Assert.EndsWith($"/{_cContainer}/data.bin", _Save(_SaveData("data.bin", new byte[] { 1, 2, 3 })));

            using R_ICloudStorage loStorage = new R_AzureStorageClass();
            // A third instance reads back the exact bytes.
            Assert.Equal(new byte[] { 1, 2, 3 }, loStorage.R_ReadFileCloudStorage(_Read("data.bin")).Single().Data);
        }

        [Fact]
        public void Read_ReturnsNameUrlAndBytesOfOneBlob()
        {
            string lcUrl = _Save(_SaveFile());
            using R_ICloudStorage loStorage = new R_AzureStorageClass();

            R_CloudReadResult loResult = loStorage.R_ReadFileCloudStorage(_Read("upload.txt")).Single();
            Assert.Equal(("upload.txt", lcUrl, "hello azurite"), (loResult.FileName, loResult.Url, Encoding.UTF8.GetString(loResult.Data)));

            // With JustUrl the URL matches the save result and no bytes are fetched.
            loResult = loStorage.R_ReadFileCloudStorage(_Read("upload.txt", true)).Single();
            Assert.Equal(lcUrl, loResult.Url);
            Assert.Null(loResult.Data);

            // An absent blob gives an empty list, not an exception.
            Assert.Empty(loStorage.R_ReadFileCloudStorage(_Read("missing.txt")));
        }

        [Fact]
        public void List_ReturnsEveryBlobNameAndUrl()
        {
            string lcUrl = _Save(_SaveFile());
            _Save(_SaveData("b.bin", new byte[] { 1 }));
            using R_ICloudStorage loStorage = new R_AzureStorageClass();

            var loList = loStorage.R_ReadFileCloudStorage(_Read(null, true));

            // Sorted because the test does not rely on listing order.
            Assert.Equal(new[] { "b.bin", "upload.txt" }, loList.Select(loItem => loItem.FileName).OrderBy(lcName => lcName));
            Assert.Equal(lcUrl, loList.Single(loItem => loItem.FileName == "upload.txt").Url);
        }

        [Fact]
        public void Delete_ReturnsTrueOnlyWhenBlobExisted()
        {
            _Save(_SaveFile());
            using R_ICloudStorage loStorage = new R_AzureStorageClass();
            var loDelete = new R_CloudDeleteParameter { CredentialFile = _cCredentialFile, CloudStorageDirectory = _cContainer, FileName = "upload.txt" };

            Assert.True(loStorage.R_DeleteFileCloudStorage(loDelete));
            Assert.Empty(loStorage.R_ReadFileCloudStorage(_Read("upload.txt")));
            // The second delete finds nothing and returns false.
            Assert.False(loStorage.R_DeleteFileCloudStorage(loDelete));
        }

        [Fact]
        public void InitialStorageClient_BuildsClientThat_CreateBucket_UsesWithItsAccess()
        {
            using var loStorage = new R_AzureStorageClass();

            ((R_IBatchCoudStorage)loStorage).R_InitialStorageClient(_cCredentialFile);
            ((R_IBatchCoudStorage)loStorage).R_CreateBucket(_cContainer, R_ECloudStorageDirectoryAccess.Object);

            // A separate client reads the container's access; Object is expected to map to
            // PublicAccessType.Blob.
            var loContainer = new BlobServiceClient("UseDevelopmentStorage=true").GetBlobContainerClient(_cContainer);
            Assert.Equal(PublicAccessType.Blob, loContainer.GetProperties().Value.PublicAccess);
        }

        [Fact]
        public async Task Save_DirectoryAccessObjectAllowsAnonymousRead_NoneRefuses()
        {
            string lcPublicUrl = _Save(_SaveFile(R_ECloudStorageDirectoryAccess.Object));
            R_CloudSaveParameter loPrivate = _SaveFile();
            // Access is a container property, so the private upload needs its own container.
            loPrivate.CloudStorageDirectory = "p" + _cContainer;
            string lcPrivateUrl = _Save(loPrivate);

            using var loHttp = new HttpClient();
            // A plain HttpClient sends no credentials: 200 for the public blob, 403 for the
            // private one.
            Assert.Equal(HttpStatusCode.OK, (await loHttp.GetAsync(lcPublicUrl)).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await loHttp.GetAsync(lcPrivateUrl)).StatusCode);
        }

        [Fact]
        public void CredentialFile_SettingIsFoundInEveryLayout()
        {
            // Layouts in order: no space after '=', another key first, LF ending, a line of over
            // 1100 characters after the key, a key that only starts with StorageConnection before
            // the real one, and a leading byte order mark.
            string[] laCredentials =
            {
                "StorageConnection=UseDevelopmentStorage=true\r\n",
                "Other= x\r\n" + C_CONNECTION,
                "StorageConnection= UseDevelopmentStorage=true\n",
                C_CONNECTION + "Comment= " + new string('x', 1100) + "\r\n",
                "StorageConnectionOld= junk\r\n" + C_CONNECTION,
                "\uFEFF" + C_CONNECTION
            };

            foreach (string lcCredential in laCredentials)
            {
                R_CloudSaveParameter loParameter = _SaveFile();
                // Each pass overwrites the same Layout.ini.
                loParameter.CredentialFile = _WriteFile("Layout.ini", lcCredential);
                Assert.EndsWith("/upload.txt", _Save(loParameter));
            }
        }

        [Fact]
        public void Save_ReportsEachValidationError()
        {
            using R_ICloudStorage loStorage = new R_AzureStorageClass();

            _AssertError("Err01a Please set Upload File or Upload Data First",
                () => loStorage.R_SaveFileToCloudStorage(new R_CloudSaveParameter { CredentialFile = _cCredentialFile, CloudStorageDirectory = _cContainer }));
            // Both sources set; this input also lacks credential and directory, so only the Err01b
            // text is checked.
            _AssertError("Err01b Please setting choose only one, Upload File or Upload Data",
                () => loStorage.R_SaveFileToCloudStorage(new R_CloudSaveParameter { UploadFile = _cUploadFile, UploadData = new byte[] { 1 } }));
            // A path inside the temp folder that was never written.
            _AssertError("Err02a Upload File not Exists",
                () => loStorage.R_SaveFileToCloudStorage(new R_CloudSaveParameter { UploadFile = Path.Combine(_cFolder, "none.txt") }));
            // UploadData without SaveAs.
            _AssertError("Err02b Please Fill 'Save As' for Upload Data Setting",
                () => loStorage.R_SaveFileToCloudStorage(new R_CloudSaveParameter { UploadData = new byte[] { 1 } }));
            _AssertError("Err05 Please set Cloud Storage Directory First",
                () => loStorage.R_SaveFileToCloudStorage(new R_CloudSaveParameter { CredentialFile = _cCredentialFile, UploadFile = _cUploadFile }));
        }

        [Fact]
        public void ReadAndDelete_ReportEachValidationError()
        {
            using R_ICloudStorage loStorage = new R_AzureStorageClass();
            var loRead = _Read(null);

            // FileName null and JustUrl false.
            _AssertError("Err01 Please set File Name if you want download data not just Url", () => loStorage.R_ReadFileCloudStorage(loRead));
            // Each following step clears the fault just checked and brings in the next.
            loRead.OptionalParameter.JustUrl = true;
            loRead.CredentialFile = Path.Combine(_cFolder, "none.ini");
            _AssertError("Err04 Credential File not Exists", () => loStorage.R_ReadFileCloudStorage(loRead));
            loRead.CredentialFile = _cCredentialFile;
            // Whitespace alone counts as unset.
            loRead.CloudStorageDirectory = " ";
            _AssertError("Err05 Please set Cloud Storage Directory First", () => loStorage.R_ReadFileCloudStorage(loRead));
            loRead.CloudStorageDirectory = _cContainer;
            // Nothing was saved under this new container name, so it does not exist yet.
            _AssertError("Err06 Cloud Storage Directory Not Valid", () => loStorage.R_ReadFileCloudStorage(loRead));

            var loDelete = new R_CloudDeleteParameter { CredentialFile = _cCredentialFile };
            // No FileName and no container.
            _AssertError("Err01 Please set File Name First", () => loStorage.R_DeleteFileCloudStorage(loDelete));
            loDelete.FileName = "upload.txt";
            _AssertError("Err05 Please set Cloud Storage Directory First", () => loStorage.R_DeleteFileCloudStorage(loDelete));
            loDelete.CloudStorageDirectory = _cContainer;
            _AssertError("Err06 Cloud Storage Directory Not Valid", () => loStorage.R_DeleteFileCloudStorage(loDelete));
        }

        [Fact]
        public void InitialStorageClientAndCreateBucket_ReportEachValidationError()
        {
            using var loStorage = new R_AzureStorageClass();
            var loBatch = (R_IBatchCoudStorage)loStorage;

            // Before R_InitialStorageClient no client exists.
            _AssertError("Err02B Internal Error, Storage service Client not created", () => loBatch.R_CreateBucket(_cContainer, R_ECloudStorageDirectoryAccess.None));
            _AssertError("Err03 Please set Credential File First", () => loBatch.R_InitialStorageClient(""));
            _AssertError("Err04 Credential File not Exists", () => loBatch.R_InitialStorageClient(Path.Combine(_cFolder, "none.ini")));
            // A file without a StorageConnection key.
            _AssertError("Err04 Credential File not valid", () => loBatch.R_InitialStorageClient(_WriteFile("other.ini", "Other= x\r\n")));
            loBatch.R_InitialStorageClient(_cCredentialFile);
            // With a valid client, a null container name is still rejected.
            _AssertError("Err05 Please set Cloud Storage Directory First", () => loBatch.R_CreateBucket(null, R_ECloudStorageDirectoryAccess.None));
        }
    }
}
