/*
 * Exposes a file's version resource through IFileVersionInfoWrap by forwarding every property,
 * unchanged, to the FileVersionInfo given at construction. Code that depends on the interface can
 * then be handed another implementation.
 */
using System.Diagnostics;

namespace EACommon.Utils
{
    /// <summary>
    /// IFileVersionInfoWrap over a FileVersionInfo.
    /// </summary>
    public class FileVersionInfoWrap : IFileVersionInfoWrap
    {
        private readonly FileVersionInfo info;

        /// <summary>
        /// The argument is not checked, so a null one makes each property throw
        /// NullReferenceException when it is first read.
        /// </summary>
        public FileVersionInfoWrap(FileVersionInfo fileVersionInfo)
        {
            info = fileVersionInfo;
        }

        public string Comments => info.Comments;
        public string CompanyName => info.CompanyName;
        public int FileBuildPart => info.FileBuildPart;
        public string FileDescription => info.FileDescription;
        public int FileMajorPart => info.FileMajorPart;
        public int FileMinorPart => info.FileMinorPart;
        public string FileName => info.FileName;
        public int FilePrivatePart => info.FilePrivatePart;
        public string FileVersion => info.FileVersion;
        public string InternalName => info.InternalName;
        public bool IsDebug => info.IsDebug;
        public bool IsPatched => info.IsPatched;
        public bool IsPreRelease => info.IsPreRelease;
        public bool IsPrivateBuild => info.IsPrivateBuild;
        public bool IsSpecialBuild => info.IsSpecialBuild;
        public string Language => info.Language;
        public string LegalCopyright => info.LegalCopyright;
        public string LegalTrademarks => info.LegalTrademarks;
        public string OriginalFilename => info.OriginalFilename;
        public string PrivateBuild => info.PrivateBuild;
        public int ProductBuildPart => info.ProductBuildPart;
        public int ProductMajorPart => info.ProductMajorPart;
        public int ProductMinorPart => info.ProductMinorPart;
        public string ProductName => info.ProductName;
        public int ProductPrivatePart => info.ProductPrivatePart;
        public string ProductVersion => info.ProductVersion;
        public string SpecialBuild => info.SpecialBuild;
    }
}
