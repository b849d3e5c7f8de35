/*
 * Supplies a DataItem to a callback that also receives an exception.
 */
using System;

namespace Module.Config.Model
{
    public interface IDataService
    {
        void GetData(Action<DataItem, Exception> callback);
    }
}
