using System.Runtime.InteropServices;

namespace DataProvider
{
    /// <summary>
    /// COM class interface of the provider's DataSet class; its default interface is IDataSet, so
    /// the members and the DataSetExtensions reach the rows through it.
    /// </summary>
    [Guid("AAE5A095-1616-4AA6-A14D-D2C973191E79")]
    [ComImport]
    public interface DataSet : IDataSet
    {
    }
}
