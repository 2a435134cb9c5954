/*
 * Plain data for one saved item list: its name, file path, modification time and summary.
 */
using System;

namespace CasPrepared
{
    /// <summary>
    /// One saved item list: its name, file path, last change and a short summary.
    /// </summary>
    internal sealed class SavedItemList
    {
        public string Name;
        public string Path;
        public DateTime Modified;
        public string Summary;
    }
}
