/*
 * Collects catalog file paths in the order they are added, ignoring null or empty paths.
 * Duplicates are kept, and Items hands out the underlying list itself rather than a copy.
 */
using System;
using System.Collections.Generic;

namespace EAEngine.ELAM
{
    internal class CatalogFiles : ICatalogFiles
    {
        private readonly List<string> _catalogFilesList = new List<string>();

        IEnumerable<string> ICatalogFiles.Items => _catalogFilesList;

        void ICatalogFiles.AddCatalog(string catalogFilePath)
        {
            if (!String.IsNullOrEmpty(catalogFilePath))
            {
                _catalogFilesList.Add(catalogFilePath);
            }
        }
    }
}
