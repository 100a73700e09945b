// Stand-in for the maker's AppServerBase library (not served): column mapping, hashing, the
// DataTable that turns rows into JSON objects, and the console server log.
using System;
using System.Data;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace AppServerBase.Utils
{
    [AttributeUsage(AttributeTargets.Property)]
    public class ColumnAttribute : Attribute
    {
        public string Name { get; }
        public ColumnAttribute(string name) { Name = name; }
    }

    public static class HashMethods
    {
        public static string SHA256Hash(string data)
        {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(data))).ToLowerInvariant();
        }
    }

    public class DataTableEx : DataTable
    {
        public JArray GetJSONObjectArray<T>() where T : new()
        {
            JArray result = new JArray();
            foreach (DataRow row in Rows)
            {
                T item = new T();
                foreach (PropertyInfo property in typeof(T).GetProperties())
                {
                    string column = property.GetCustomAttribute<ColumnAttribute>()?.Name;
                    if (column == null || !Columns.Contains(column) || row[column] == DBNull.Value)
                        continue;
                    Type type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                    property.SetValue(item, Convert.ChangeType(row[column], type));
                }
                result.Add(JObject.FromObject(item));
            }
            return result;
        }
    }
}

namespace AppServerBase.Logger
{
    public static class ServerLog
    {
        public static void LogInfo(string message)
        {
            Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " INFO " + message);
        }

        public static void LogError(string message)
        {
            Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " ERROR " + message);
        }
    }
}
