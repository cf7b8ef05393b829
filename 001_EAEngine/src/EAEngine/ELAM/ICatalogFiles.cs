/*
 * Collects catalog file paths added one at a time and exposes them as Items.
 */
using System.Collections.Generic;

namespace EAEngine.ELAM
{
    interface ICatalogFiles
    {
        IEnumerable<string> Items { get; }
        void AddCatalog(string catalogFilePath);
    }
}
