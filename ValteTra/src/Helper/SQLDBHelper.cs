/*
 * Schema helpers for LINQ to SQL. Each method builds a DataContext over the given connection and
 * reads the table name mapped for type T. It then checks, extends or creates that table. Each
 * method logs any exception and returns false instead of throwing.
 */
using System;
using System.Linq;
using System.Data.Common;
using System.Reflection;
using System.Text.RegularExpressions;

namespace ValteTra.Helper
{
  public static class SQLDBHelper
  {
    #region members

    private static Type _source = typeof(SQLDBHelper);
    #endregion

    #region methods

    public static bool TableExists<T>(DbConnection connection)
    {
      try
      {
        using (var db = new System.Data.Linq.DataContext(connection))
        {
          string tableName = db.Mapping.GetTable(typeof(T)).TableName;
          string sqlCheckExists = "SELECT [TABLE_NAME] from [Information_Schema].[Tables]";

          // Names from Information_Schema are compared in memory with exact, case-sensitive string
          // equality against the mapped name.
          return db.ExecuteQuery<string>(sqlCheckExists).Contains(tableName);
        }
      }
      catch (Exception e)
      {
        ValteTra.Helper.Log.CallbackLogManager.Instance.ErrorFormat(_source, "TableExists threw an exception for type {0}: {1} ", typeof(T), e.ToString());
      }
      return false;
    }

    public static bool AddColumn<T>(DbConnection connection, string columnName, string columnType)
    {
      try
      {
        using (var db = new System.Data.Linq.DataContext(connection))
        {
          string tableName = db.Mapping.GetTable(typeof(T)).TableName;
          // A null type skips the check. Otherwise only letters, digits, underscore, space,
          // parentheses and comma pass, so "decimal(18, 2)" is accepted and "int;" is rejected.
          if (columnType != null && !Regex.IsMatch(columnType, @"^[A-Za-z0-9_ (),]*$"))
          {
            ValteTra.Helper.Log.CallbackLogManager.Instance.ErrorFormat(_source, "AddColumn rejected the column type for type {0}", typeof(T));
            return false;
          }
          // The column name is bracketed with each ] doubled, so "a]b" becomes [a]]b]. The table
          // name is inserted as mapped.
          string sqlAddColumn = String.Format("ALTER TABLE {0} ADD [{1}] {2} NULL", tableName, columnName == null ? null : columnName.Replace("]", "]]"), columnType);

          var row = db.ExecuteQuery<string>(sqlAddColumn);
          // Success unless the first returned row contains "Error"; an empty result counts as
          // success.
          return !(row.FirstOrDefault<string>()?.Contains("Error") ?? false);
        }
      }
      catch (Exception e)
      {
        ValteTra.Helper.Log.CallbackLogManager.Instance.ErrorFormat(_source, "AddColumn threw an exception for type {0}: {1} ", typeof(T), e.ToString());
      }
      return false;
    }

    public static bool CreateTable<T>(DbConnection connection)
    {
      try
      {
        using (var db = new System.Data.Linq.DataContext(connection))
        {

          var listNames = db.Mapping.GetTables().Select(tables => tables.TableName).ToList();
          var table =
            db.Mapping.GetTable(typeof(T));
          var type = typeof(System.Data.Linq.DataContext).Assembly.GetType("System.Data.Linq.SqlClient.SqlBuilder");

          // Calls LINQ to SQL's non-public static SqlBuilder.GetCreateTableCommand through
          // reflection to get the CREATE TABLE text for the mapping. If that type or member is
          // absent the call throws, which is logged and returns false.
          var cmd = type.InvokeMember("GetCreateTableCommand", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.InvokeMethod, null, null, new object[] { table });

          db.ExecuteCommand((string)cmd);

          return true;
        }
      }
      catch (Exception e)
      {
        ValteTra.Helper.Log.CallbackLogManager.Instance.ErrorFormat(_source, "CreateTable threw an exception for type {0}: {1} ", typeof(T), e.ToString());
      }
      return false;
    }

    #endregion
  }
}
