// A short console program that runs every job of R_ICloudStorage once: save, list, read and delete.
using R_CloudStorageCommon;
using R_Common;
using System;
using System.IO;

namespace R_AzureStorage.Example
{
    public static class Program
    {
        /// <summary>
        /// Runs the four jobs in order on one storage object and turns the outcome into an exit
        /// code: 2 for a wrong argument count, 1 when an R_Exception is thrown, 0 after all jobs
        /// finish; any other exception is not caught here.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.WriteLine("Usage: Example <credential file> <container> <file>");
                return 2;
            }

            string lcCredentialFile = args[0];
            string lcContainer = args[1];
            // Only the bare name is kept for read and delete, e.g. "dir/a.txt" gives "a.txt",
            // while the upload below still gets the full path in args[2].
            string lcFileName = Path.GetFileName(args[2]);

            try
            {
                using R_ICloudStorage loStorage = new R_AzureStorageClass();

                // The nested initializer sets DirectoryAccess on the instance that
                // R_CloudSaveParameter already creates for OptionalParameter; Object makes the
                // container's blobs readable without credentials.
                R_CloudSaveResult loSaveResult = loStorage.R_SaveFileToCloudStorage(new R_CloudSaveParameter
                {
                    CredentialFile = lcCredentialFile,
                    CloudStorageDirectory = lcContainer,
                    UploadFile = args[2],
                    OptionalParameter = { DirectoryAccess = R_ECloudStorageDirectoryAccess.Object }
                });
                Console.WriteLine("Saved: " + loSaveResult.UrlResult);

                // JustUrl with no FileName lists every blob of the container with its name and
                // URL, without bytes.
                foreach (R_CloudReadResult loItem in loStorage.R_ReadFileCloudStorage(new R_CloudReadParameter
                {
                    CredentialFile = lcCredentialFile,
                    CloudStorageDirectory = lcContainer,
                    OptionalParameter = { JustUrl = true }
                }))
                {
                    Console.WriteLine("Listed: " + loItem.FileName + " " + loItem.Url);
                }

                foreach (R_CloudReadResult loItem in loStorage.R_ReadFileCloudStorage(new R_CloudReadParameter
                {
                    CredentialFile = lcCredentialFile,
                    CloudStorageDirectory = lcContainer,
                    OptionalParameter = { FileName = lcFileName }
                }))
                {
                    // Data can be null, so the count falls back to 0.
                    Console.WriteLine("Read: " + loItem.FileName + " " + (loItem.Data?.Length ?? 0) + " bytes");
                }

                // False means no blob of that name was there.
                bool llDeleted = loStorage.R_DeleteFileCloudStorage(new R_CloudDeleteParameter
                {
                    CredentialFile = lcCredentialFile,
                    CloudStorageDirectory = lcContainer,
                    FileName = lcFileName
                });
                Console.WriteLine("Deleted: " + llDeleted);
                return 0;
            }
            catch (R_Exception loException)
            {
                Console.WriteLine(loException.Message);
                return 1;
            }
        }
    }
}
