// The cloud-storage interfaces, parameter and result types that R_AzureStorageClass implements
// and takes, with only the members that it uses.
using System;
using System.Collections.Generic;

namespace R_CloudStorageCommon
{
    /// <summary>
    /// Disposable, so callers keep each instance in a using declaration.
    /// </summary>
    public interface R_ICloudStorage : IDisposable
    {
        List<R_CloudReadResult> R_ReadFileCloudStorage(R_CloudReadParameter poReadParameter);

        bool R_DeleteFileCloudStorage(R_CloudDeleteParameter poDeleteParameter);

        R_CloudSaveResult R_SaveFileToCloudStorage(R_CloudSaveParameter poSaveParameter);
    }

    /// <summary>
    /// R_InitialStorageClient must run on the same object before R_CreateBucket, which otherwise
    /// throws Err02B.
    /// </summary>
    public interface R_IBatchCoudStorage
    {
        void R_InitialStorageClient(string pcCredentialFile);

        void R_CreateBucket(string pcContainerName, R_ECloudStorageDirectoryAccess poDirectoryAccess);
    }

    /// <summary>
    /// Object gives the container anonymous read access to its blobs; None keeps reads behind
    /// credentials.
    /// </summary>
    public enum R_ECloudStorageDirectoryAccess
    {
        None,
        Object
    }

    public class R_CloudSaveParameter
    {
        public string CredentialFile { get; set; }
        public string CloudStorageDirectory { get; set; }
        public string UploadFile { get; set; }
        /// <summary>
        /// Exactly one of UploadFile or UploadData may be set; UploadData also needs SaveAs as the
        /// blob name.
        /// </summary>
        public byte[] UploadData { get; set; }
        public string SaveAs { get; set; }
        /// <summary>
        /// Created up front so a nested initializer such as OptionalParameter = { ... } never meets
        /// null.
        /// </summary>
        public R_CloudSaveOptionalParameter OptionalParameter { get; set; } = new R_CloudSaveOptionalParameter();
    }

    public class R_CloudSaveOptionalParameter
    {
        public R_ECloudStorageDirectoryAccess DirectoryAccess { get; set; }
    }

    public class R_CloudSaveResult
    {
        public string UrlResult { get; set; }
    }

    public class R_CloudReadParameter
    {
        public string CredentialFile { get; set; }
        public string CloudStorageDirectory { get; set; }
        public R_CloudReadOptionalParameter OptionalParameter { get; set; } = new R_CloudReadOptionalParameter();
    }

    public class R_CloudReadOptionalParameter
    {
        /// <summary>
        /// With FileName null, JustUrl must be true, and the call lists every blob instead of
        /// reading one.
        /// </summary>
        public string FileName { get; set; }
        public bool JustUrl { get; set; }
    }

    public class R_CloudReadResult
    {
        public string FileName { get; set; }
        public string Url { get; set; }
        /// <summary>
        /// Stays null when JustUrl is set.
        /// </summary>
        public byte[] Data { get; set; }
    }

    public class R_CloudDeleteParameter
    {
        public string CredentialFile { get; set; }
        public string CloudStorageDirectory { get; set; }
        public string FileName { get; set; }
    }
}
