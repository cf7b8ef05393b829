/*
 * Module nested under a parent module; its Initialize overload receives that parent along with the
 * engine.
 */
namespace EAEngine.UserModules
{
    internal interface IEASubModule : IEAModule
    {
        IEAModule ParentModule { get; }
        void Initialize(IEAEngineInternal engine, IEAModule parentModule);
        void EnforcePolicy();
    }
}
