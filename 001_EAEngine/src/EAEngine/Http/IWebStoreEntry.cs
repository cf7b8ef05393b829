/*
 * One queued request with an id, URL, priority and creation time; its body moves in and out
 * through the ref string SetData and GetData, and ClearData empties it.
 */
using System;

namespace EAEngine.Http
{
    interface IWebStoreEntry
    {
        Guid Id { get; }
        string ApiUrl { get; set; }
        RequestPriority Priority { get; set; }
        DateTime Created { get; }
        void SetData(ref string data);
        void GetData(ref string data);
        void ClearData();
    }
}
