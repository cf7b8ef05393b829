/*
 * Creates IMutex instances as MutexWrapper objects around a new, optionally named, system Mutex.
 */
namespace EACommon.Utils
{
    public class MutexFactory : IMutexFactory
    {
        public IMutex CreateMutex(bool initiallyOwned, string mutexName)
        {
            return new MutexWrapper(initiallyOwned, mutexName);
        }
    }
}
