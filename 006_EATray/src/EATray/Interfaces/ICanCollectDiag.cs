/*
 * Implemented by whatever offers CollectDiag, which takes no arguments and returns nothing.
 */
namespace EATray.Interfaces
{
    public interface ICanCollectDiag
    {
        void CollectDiag();
    }
}
