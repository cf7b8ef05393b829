/*
 * Plain name and version pair with no serialization attributes.
 */
namespace EAEngine.DataContract
{
    public class VersionInfo
    {
        public string Name
        {
            get;
            set;
        }

        public string Version
        {
            get;
            set;
        }

    }
}
