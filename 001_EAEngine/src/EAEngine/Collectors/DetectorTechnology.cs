/*
 * Enumerates five detection and scan-result categories, numbered by default from 0 to 4.
 */
namespace EAEngine.Collectors
{
    public enum DetectorTechnology
    {
        AeDetections,
        ArwDetections,
        MwacDetections,
        RtpDetections,
        ScanResults
    }
}
