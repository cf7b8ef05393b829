namespace EACommon.Utils
{
    /// <summary>
    /// This is a factory method interface for injecting dependencies that create objects that adhere to the IMutex interface.
    /// </summary>
    public interface IMutexFactory
    {
        /// <summary>
        /// initiallyOwned and mutexName carry the meaning they have in the System.Threading.Mutex
        /// constructor.
        /// </summary>
        IMutex CreateMutex(bool initiallyOwned, string mutexName);
    }
}
