namespace EAEngine
{
    internal partial class EAEngine
    {
    }
}
