/*
 * Header names that carry the machine and account identifiers on requests.
 */
namespace EAEngine.Http
{
    public static class RequestHeaders
    {
        public const string MachineKey = "mb_machine";
        public const string NebMachineKey = "mb_neb_machine";
        public const string NebAccountKey = "mb_neb_account";
    }
}
