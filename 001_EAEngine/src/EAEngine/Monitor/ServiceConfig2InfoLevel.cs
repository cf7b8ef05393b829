/*
 * Service configuration info levels: description is 1 and failure actions is 2.
 */
namespace EAEngine.Monitor
{
    enum ServiceConfig2InfoLevel
    {
        SERVICE_CONFIG_DESCRIPTION = 1,
        SERVICE_CONFIG_FAILURE_ACTIONS = 2,
    }
}
