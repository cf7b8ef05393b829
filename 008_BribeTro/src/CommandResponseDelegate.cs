/*
 * Callback signature that hands a JSON-encoded request string to its subscriber.
 */
namespace BribeTro
{
    public delegate void CommandResponseDelegate(string jsonRequest);
}
