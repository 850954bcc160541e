/*
 * Keeps a list of records keyed by orderId and persisted as JSON, leaving file loading and saving
 * to Storage. AddData and RemoveData rewrite the whole file at once. Callers that edit records
 * fetched through GetData or GetAllData must call Save themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Brarovo.Front.Api.KaspiSbpPlugin
{
    public class ListStorage<T> where T : IStorageItem
    {
        private Storage<List<T>> storage;

        public ListStorage(string filename)
        {
            storage = new Storage<List<T>>(filename);
        }

        public void AddData(T item)
        {
            storage.GetData().Add(item);
            storage.Save();
        }
        public void RemoveData(Guid OrderId)
        {
            storage.GetData().RemoveAll(a => a.orderId == OrderId);
            storage.Save();
        }
        internal T GetData(Guid OrderId)
        {
            // Duplicates are allowed, so the most recently added record for an id wins; returns
            // null when there is none.
            return storage.GetData().LastOrDefault(a => a.orderId == OrderId);
        }

        internal List<T> GetAllData()
        {
            return storage.GetData();
        }

        internal void Save()
        {
            storage.Save();
        }

        internal void RemoveAllData()
        {
            storage.RemoveAllData();
        }
    }

}
