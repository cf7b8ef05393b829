/*
 * Converts between ExtendedResultTypes and ResultType by casting the underlying enum value,
 * without checking that the target defines it.
 */
using BribeTro;

namespace EAEngine.Commands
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
