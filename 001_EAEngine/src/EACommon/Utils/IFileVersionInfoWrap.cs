/*
 * Read-only view of a file's version resource with the same properties as
 * System.Diagnostics.FileVersionInfo, so version data can be read through an interface created by
 * IFileVersionInfoFactory.
 */
namespace EACommon.Utils
{
    public interface IFileVersionInfoWrap
    {
        string Comments { get; }
        string CompanyName { get; }
        int FileBuildPart { get; }
        string FileDescription { get; }
        /// <summary>
        /// File and product versions are each split into four integers, major, minor, build and
        /// private, alongside their full version strings.
        /// </summary>
        int FileMajorPart { get; }
        int FileMinorPart { get; }
        string FileName { get; }
        int FilePrivatePart { get; }
        string FileVersion { get; }
        string InternalName { get; }
        bool IsDebug { get; }
        bool IsPatched { get; }
        bool IsPreRelease { get; }
        bool IsPrivateBuild { get; }
        bool IsSpecialBuild { get; }
        string Language { get; }
        string LegalCopyright { get; }
        string LegalTrademarks { get; }
        string OriginalFilename { get; }
        string PrivateBuild { get; }
        int ProductBuildPart { get; }
        int ProductMajorPart { get; }
        int ProductMinorPart { get; }
        string ProductName { get; }
        int ProductPrivatePart { get; }
        string ProductVersion { get; }
        string SpecialBuild { get; }
    }
}
