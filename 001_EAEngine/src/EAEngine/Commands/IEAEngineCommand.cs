/*
 * Extends the ICommand contract with a read-only text description.
 */
using BribeTro;

namespace EAEngine.Commands
{
    public interface IEAEngineCommand : ICommand
    {
        string Description { get; }
    }
}
