/*
 * Adds and removes security catalog files and loads a native library; it is disposable and should
 * be disposed after use.
 */
using System;

namespace EAEngine.ELAM
{
    public interface ISecurityCatalogManager : IDisposable
    {
        bool AddCatalog(string catalogFile, string selectBaseName);
        void LoadLibrary(string libraryName);
        bool RemoveCatalog(string catalogFile);
    }
}
