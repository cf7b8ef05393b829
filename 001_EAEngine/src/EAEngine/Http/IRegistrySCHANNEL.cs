/*
 * Checks whether the registry's SCHANNEL settings meet the TLS requirements.
 */
namespace EAEngine.Http
{
    public interface IRegistrySCHANNEL
    {
        bool AreTLSRequirementsValid();
    }
}
