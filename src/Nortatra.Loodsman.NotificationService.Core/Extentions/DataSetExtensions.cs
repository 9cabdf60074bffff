/*
 * Extension methods read a named field of a DataProvider.IDataSet as a typed value, returning a
 * fixed default when the field holds DBNull. IsFieldExist lets callers check a field name before
 * calling the getters.
 */
namespace Nortatra.Loodsman.NotificationService.Core.Extentions
{
    /// <summary>
    /// Класс расширения
    /// </summary>
    public static class DataSetExtensions
    {
        public static int GetInt32(this DataProvider.IDataSet dataSet, string fieldName)
        {
            // Convert.ToInt32 accepts any convertible value, so a boxed long 5 or the string "5"
            // both give 5. DBNull also gives 0.
            return System.Convert.IsDBNull(dataSet[fieldName]) ? 0 : System.Convert.ToInt32(dataSet[fieldName]);
        }

        public static long GetInt64(this DataProvider.IDataSet dataSet, string fieldName)
        {
            return System.Convert.IsDBNull(dataSet[fieldName]) ? 0L : System.Convert.ToInt64(dataSet[fieldName]);
        }

        public static double GetDouble(this DataProvider.IDataSet dataSet, string fieldName)
        {
            // This is a direct unbox, so the field must hold a boxed double; a float or decimal
            // throws InvalidCastException.
            return System.Convert.IsDBNull(dataSet[fieldName]) ? 0 : (double)dataSet[fieldName];
        }

        public static string GetString(this DataProvider.IDataSet dataSet, string fieldName)
        {
            return System.Convert.IsDBNull(dataSet[fieldName]) ? string.Empty : (string)dataSet[fieldName];
        }

        public static bool GetBool(this DataProvider.IDataSet dataSet, string fieldName)
        {
            // The field must hold a boxed int: 0 gives false, and any other value, such as 1 or
            // -1, gives true.
            return System.Convert.IsDBNull(dataSet[fieldName]) ? false : (int)dataSet[fieldName] != 0;
        }

        public static System.DateTime GetDateTime(this DataProvider.IDataSet dataSet, string fieldName)
        {
            return System.Convert.IsDBNull(dataSet[fieldName]) ? System.DateTime.MinValue : (System.DateTime)dataSet[fieldName];
        }

        public static string GetText(this DataProvider.IDataSet dataSet, string fieldName)
        {
            // Unlike GetString, DBNull gives null here, and the bytes are decoded with
            // Encoding.Default.
            return System.Convert.IsDBNull(dataSet[fieldName]) ? null : System.Text.Encoding.Default.GetString((byte[])dataSet[fieldName]);
        }

        public static byte[] GetBytes(this DataProvider.IDataSet dataSet, string fieldName)
        {
            return System.Convert.IsDBNull(dataSet[fieldName]) ? null : (byte[])dataSet[fieldName];
        }

        public static bool IsFieldExist(this DataProvider.IDataSet dataSet, string fieldName)
        {
            // The string == comparison is ordinal, so the case must match exactly.
            for (int i = 0; i < dataSet.FieldCount; i++)
            {
                if (dataSet.get_FieldName(i) == fieldName)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
