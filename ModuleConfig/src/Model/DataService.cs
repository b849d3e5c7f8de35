/*
 * Hands the caller's callback a fixed runtime DataItem synchronously, with a null error, on every
 * call.
 */
using System;

namespace Module.Config.Model
{
    public class DataService : IDataService
    {
        public void GetData(Action<DataItem, Exception> callback)
        {
            // Use this to connect to the actual data service

            var item = new DataItem("Welcome to MVVM Light");
            callback(item, null);
        }
    }
}
