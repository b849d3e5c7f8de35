/*
 * Hands the caller's callback a fixed design-time DataItem synchronously, always with a null
 * error, on every call.
 */
namespace Module.Config.Design
{
    using Model;
    using System;


    public class DesignDataService : IDataService
    {
        public void GetData(Action<DataItem, Exception> callback)
        {
            // Use this to create design time data

            var item = new DataItem("Welcome to MVVM Light [design]");
            callback(item, null);
        }
    }
}
