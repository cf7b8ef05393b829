/*
 * Network protocol choice, with TCP as 0 and UDP as 1.
 */
namespace BribeTro
{
    public enum Protocols
    {
        TCP = 0,
        UDP = 1,
    }
}
