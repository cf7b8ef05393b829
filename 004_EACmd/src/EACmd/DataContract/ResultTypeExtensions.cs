/*
 * Converts between ResultType and ExtendedResultTypes by casting the numeric value; as with any
 * enum cast, nothing checks that the value names a member of the target enum.
 */
using BribeTro;
namespace EACmd.DataContract
{
    public static class ResultTypeExtensions
    {

        public static ResultType ToResultType(this ExtendedResultTypes resultTypes)
        {
            return (ResultType)resultTypes;
        }

        public static ExtendedResultTypes ToExtendedResultType(this ResultType resultType)
        {
            return (ExtendedResultTypes)resultType;
        }
    }
}
