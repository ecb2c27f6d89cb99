/*
 * Stores objects in a SQLite file by reflection: the class gives the table name, each public
 * property gives a column of the same name, and SqliteColumn attributes give column types.
 * DbHelper holds at most one connection in conn. OpenSqlite creates it only when none is held, and
 * CloseSqlite closes it, clears every connection pool and sets conn back to null, so each public
 * method opens and closes around its own command. Insert and Update bind each property as an @Name
 * parameter, while Query maps result cells back to properties by name. SqliteKeyValues builds a
 * key/value store on top of these calls.
 */
#region Using directives
using System;
using System.Data;
using System.Data.SQLite;
using System.Collections.Generic;
using System.Text;
using System.Reflection;
using System.Windows.Forms;
using MyTool;
#endregion

namespace MySqlite
{
  public class DbHelper
  {
    #region 成员变量
    /// <summary>
    /// 数据库名
    /// </summary>
    private string name;//数据库名
    /// <summary>
    /// SQLite数据库连接对象
    /// </summary>
    private SQLiteConnection conn = null; //连接  
    /// <summary>
    /// Null means connections are opened and the file is created without a password.
    /// </summary>
    private string Password;//数据库密码

    #endregion

    #region 构造函数

    /// <summary>
    /// name goes into the connection string verbatim as the Data Source path.
    /// </summary>
    public DbHelper(string name,string password = null)
    {
      this.name = name;
      Password = password;
    }

    #endregion

    #region 公有方法
    /// <summary>
    /// 创建数据库文件
    /// </summary>
    public void CreateDatabase()
    {
      //如果数据库名为空，则不创建
      if (name != null)
      {
        //创建数据库文件
        SQLiteConnection.CreateFile(name);

        //如果密码不为空,则设置密码
        if ( Password!= null)
        {
          // The open, change and close run in this order, so the new file gets its password and no
          // connection stays held afterwards.
          OpenSqlite();
          conn.ChangePassword(Password);
          CloseSqlite();
        }
      }
    }

    #region 创建数据库表
    /// <summary>
    /// 根据SQL语句创建数据库表
    /// </summary>
    /// <param name="sql">SQL语句</param>
    public void CreateTableBySql(string sql)
    {
      this.ExecuteSql(sql);
    }
    #endregion

    #region 执行SQL语句
    /// <summary>
    /// 执行SQL语句
    /// </summary>
    /// <param name="sql">SQL语句</param>
    public int ExecuteSql(string sql)
    {
      // The finally block closes the connection even when the statement throws; the result is
      // ExecuteNonQuery's count of changed rows.
      OpenSqlite();
      try
      {
        SQLiteCommand cmd = new SQLiteCommand(sql, conn);
        int rows = cmd.ExecuteNonQuery();
        return rows;
      }
      finally
      {
        CloseSqlite();
      }
    }
    #endregion
    /// <summary>
    /// 使用SQL语句查询
    /// </summary>
    /// <param name="sql">SQL语句</param>
    /// <returns>查询后得到的数据表</returns>
    public DataTable QueryBySql(string sql)
    {
      // When a caller such as Query already holds conn, this reuses it, and the CloseSqlite below
      // also closes that caller's connection.
      OpenSqlite();
      SQLiteCommand cmd = new SQLiteCommand(sql, conn);
      SQLiteDataAdapter ap = new SQLiteDataAdapter(cmd);
      DataTable t = new DataTable();
      ap.Fill(t);
      CloseSqlite();
      return t;
    }

    #region 查询所有数据
    /// <summary>
    /// 查询所有数据(仿RoR ActiveRecord 风格)
    /// </summary>
    /// <typeparam name="T">数据类型对应的类</typeparam>
    /// <param name="obj">类对象</param>
    /// <param name="where">where条件,以where开头(可选参数)</param>
    /// <returns>数据列表</returns>
    public List<T> Query<T>(T obj, string where = "")
    {
      // QueryBySql reuses and then closes the connection opened here, so the CloseSqlite at the
      // end finds conn null and does nothing.
      OpenSqlite();
      List<T> listObjs = new List<T>();
      string tableName = MyTools.GetClassName(obj);
      // where is appended after a space, so it must be empty or start with a WHERE clause.
      string sql = "SELECT * FROM " + tableName + " " + where;
      DataTable dt = QueryBySql(sql);
      List<string> propertyNames = MyTools.GetPropertyNames(obj);
      // Each column must have exactly one property. With 2 properties and a SELECT * that returns
      // 3 columns, the result is an empty list, not a partial mapping.
      if (propertyNames.Count != dt.Columns.Count)
      {
        return listObjs;
      }
      for (int i = 0; i < dt.Rows.Count; i++)
      {
        // Each row becomes a new instance of obj's runtime type, which needs a public
        // parameterless constructor.
        T temp = (T)Activator.CreateInstance(obj.GetType());
        for (int j = 0; j < dt.Columns.Count; j++)
        {
          // Cells are read by property name, not by column position. Column order doesn't matter,
          // but every property name must be a column of the result.
          object value = dt.Rows[i][propertyNames[j]];
          // A database NULL becomes an empty string for a string property and the type's default
          // value for any other property.
          PropertyInfo property = temp.GetType().GetProperty(propertyNames[j]);
          value = value == DBNull.Value ? (property.PropertyType == typeof(string) ? string.Empty : null) : value;
          property.SetValue(temp, value, null);
        }
        listObjs.Add(temp);
      }
      CloseSqlite();
      return listObjs;
    }
    #endregion

    #region 删除表
    /// <summary>
    /// 删除表
    /// </summary>
    /// <param name="name">表名</param>
    /// <returns>是否删除成功</returns>
    public bool DropTable(string name)
    {
      // DROP TABLE changes no rows, so it reports 0; a failed drop throws.
      return this.ExecuteSql("drop table " + name) >= 0;
    }
    #endregion

    #region 通过某个字段查找数据
    /// <summary>
    /// 通过某个字段查找数据
    /// </summary>
    /// <typeparam name="T">类型</typeparam>
    /// <param name="obj">类对象</param>
    /// <param name="columnName">列名</param>
    /// <param name="value">值</param>
    /// <returns>数据列表</returns>
    public List<T> QueryByName<T>(T obj, string columnName, object value)
    {
      // Only strings and dates are quoted, with single quotes doubled. A date is written as the
      // ISO8601 text that a DateTime parameter stores on this connection. Numbers and other values
      // are pasted in as their text.
      if (value is string || value is DateTime)
      {
        value = "'" + (value is DateTime ? SQLiteConvert.ToString((DateTime)value, SQLiteDateFormats.ISO8601, DateTimeKind.Unspecified, null) : value.ToString()).Replace("'", "''") + "'";
      }
      // columnName is inserted as is. For example, "Key" with "it's" gives " where Key='it''s'",
      // and "Id" with 5 gives " where Id=5".
      string where = " where " + columnName + "=" + value + "";
      return this.Query<T>(obj, where);
    }
    #endregion

    #region 更新数据
    /// <summary>
    /// 更新数据
    /// </summary>
    /// <param name="obj">类型对象</param>
    /// <param name="where">条件</param>
    /// <returns>受影响的行数</returns>
    public int Update(object obj,string where=null)
    {
      // Every public property becomes a parameter named after it, matching the @Name placeholders
      // of the update string. A where clause can use those names, as the default @Id does.
      OpenSqlite();
      SQLiteCommand cmd = conn.CreateCommand();
      cmd.CommandText = GetUpdateString(obj,where);
      PropertyInfo[] props = obj.GetType().GetProperties();
      foreach(PropertyInfo p in props)
      {
        object v = p.GetValue(obj, null);
        // A null value is bound with DbType.Object.
        cmd.Parameters.Add(p.Name, GetDbType(v)).Value = v;
      }
      int rows = cmd.ExecuteNonQuery();
      CloseSqlite();
      return rows;
    }

    public static string GetUpdateString(object obj,string where)
    {
      if (obj == null)
      {
        return null;
      }
      List<string> propertyNames = MyTools.GetPropertyNames(obj);
      string tableName = MyTools.GetClassName(obj);
      StringBuilder builder = new StringBuilder("UPDATE ");
      builder.Append(tableName);
      builder.Append(" SET ");
      foreach (string propertyName in propertyNames)
      {
        // A comma goes before every name except the one at index 0 of the list.
        builder.Append(propertyNames.IndexOf(propertyName) != 0 ? "," : string.Empty);
        builder.Append(propertyName);
        builder.Append("=@");
        builder.Append(propertyName);
      }
      where = where ?? " WHERE Id=@Id";
      builder.Append(where);
      return builder.ToString();
    }
    #endregion

    /// <summary>
    /// Existence is checked by running Query with the same where text, which is then reused for the
    /// UPDATE. The result is true only when the Update or Insert changes at least one row.
    /// </summary>
    public bool InserOrUpdate(object obj,string where)
    {
      if (Query(obj,where).Count > 0)
      {
        return Update(obj, where) > 0;
      }
      else
      {
        return Insert(obj) > 0;
      }
    }

    public bool HasResult(string sql)
    {
      // HasRows is read before the reader is closed, and the reader is closed before the
      // connection.
      OpenSqlite();
      SQLiteCommand cmd = new SQLiteCommand(sql,conn);
      SQLiteDataReader dataReader = cmd.ExecuteReader();
      bool hasRows = dataReader.HasRows;
      dataReader.Close();
      CloseSqlite();
      return hasRows;
    }

    #region 创建数据库表
    public int CreateTable(Type type)
    {
      // A null type returns 0 without touching the database.
      if(type==null)
      {
        return 0;
      }
      OpenSqlite();
      SQLiteCommand cmd = conn.CreateCommand();
      cmd.CommandText = GetCreateTabelString(type);
      int rows = cmd.ExecuteNonQuery();
      CloseSqlite();
      return rows;
    }

    /// <summary>
    /// For SqliteKeyValues this gives "CREATE TABLE IF NOT EXISTS SqliteKeyValues(Key
    /// VARCHAR(256),Value TEXT)". Unlike Insert and Update, the table name here is type.Name.
    /// </summary>
    public static string GetCreateTabelString(Type type)
    {
      StringBuilder builder = new StringBuilder("CREATE TABLE IF NOT EXISTS ");
      builder.Append(type.Name);
      builder.Append("(");
      PropertyInfo[] pros = type.GetProperties();
      for(int i=0;i< pros.Length;i++)
      {
        builder.Append(i == 0 ? string.Empty : ",");
        builder.Append(pros[i].Name);
        builder.Append(" ");
        builder.Append(GetAttribute(pros[i]));
      }
      builder.Append(")");
      return builder.ToString();
    }

    /// <summary>
    /// Only the first custom attribute, inherited ones included, is read. If there is none, or it
    /// isn't a SqliteColumn, the exception is swallowed and the empty string leaves the column
    /// without a declared type.
    /// </summary>
    public static string GetAttribute(PropertyInfo p)
    {
      try
      {
        SqliteColumn a = (SqliteColumn)p.GetCustomAttributes(true)[0];
        return a.Type;

      }
      catch (Exception)
      {
      }
      return string.Empty;
    }

    public string GetSqliteTypeString(object obj)
    {
      return null;
    }
    #endregion

    #region 插入数据
    /// <summary>
    /// 插入数据
    /// </summary>
    /// <param name="obj">类对象</param>
    /// <returns>受影响的行数</returns>
    public int Insert(object obj)
    {
      // Parameters are bound the same way as in Update, one per public property, to match the
      // @Name placeholders of GetInsertString.
      OpenSqlite();
      SQLiteCommand cmd = conn.CreateCommand();
      cmd.CommandText = GetInsertString(obj);
      PropertyInfo[] props = obj.GetType().GetProperties();
      foreach (PropertyInfo p in props)
      {
        object v = p.GetValue(obj, null);
        cmd.Parameters.Add(p.Name, GetDbType(v)).Value = v;
      }
      int rows = cmd.ExecuteNonQuery();
      CloseSqlite();
      return rows;
    }

    /// <summary>
    /// The match uses the simple name of the runtime type. Null and any unlisted type, such as
    /// decimal or byte[], stay DbType.Object.
    /// </summary>
    public static System.Data.DbType GetDbType(object obj)
    {
      System.Data.DbType dbtype = System.Data.DbType.Object;
      if (obj == null)
      {
        return dbtype;
      }
      var type = obj.GetType();
      string typeName = type.Name;
      if(typeName== "String")
      {
        dbtype = System.Data.DbType.String;
      }
      else if (typeName== "Int32")
      {
        dbtype = System.Data.DbType.Int32;
      }
      else if (typeName== "Int64")
    dbtype = System.Data.DbType.Int64;
      else if (typeName== "Boolean")
        dbtype = System.Data.DbType.Boolean;
      else if (typeName== "DateTime")
        dbtype = System.Data.DbType.DateTime;
      else if (typeName== "Double")
        dbtype = System.Data.DbType.Double;
      return dbtype;
    }

    

    /// <summary>
    /// 获取新增SQL语句
    /// </summary>
    /// <param name="obj">类对象</param>
    /// <returns>新增的SQL语句</returns>
    public static string GetInsertString(object obj)
    {
      // A null obj returns null. Otherwise, for table T with properties A and B, the result is
      // "INSERT INTO T(A,B) VALUES(@A,@B)": the literal @ prefixes the first name and the ",@"
      // separator prefixes the rest.
      if(obj==null)
      {
        return null;
      }
      List<string> propertyNames = MyTools.GetPropertyNames(obj);
      string tableName = MyTools.GetClassName(obj);
      StringBuilder builder = new StringBuilder("INSERT INTO ");
      builder.Append(tableName);
      builder.Append("(");
      builder.Append(MyTools.ListToString(propertyNames, ","));
      builder.Append(") VALUES(@");
      builder.Append(MyTools.ListToString(propertyNames, ",@"));
      builder.Append(")");
      return builder.ToString();
    }
    #endregion


    #region 删除表中所有数据
    /// <summary>
    /// 删除表中所有数据
    /// </summary>
    /// <param name="tableName">表名</param>
    /// <returns>受影响的行数</returns>
    public int DeleteTableAllData(string tableName)
    {
      // The table name is pasted in as is. The result is the number of deleted rows.
      string sql = "DELETE FROM " + tableName;
      return ExecuteSql(sql);
    }

    /// <summary>
    /// 根据ID删除对象
    /// </summary>
    /// <param name="obj">类对象</param>
    /// <returns>受影响的行数</returns>
    public int DeleteById(object obj)
    {
      try
      {
        // A null Id returns 0 before any connection is opened. Any exception later in the block is
        // caught, and the method also returns 0.
        object id = MyTools.GetObjectValueByName(obj, "Id");
        if (id == null)
        {
          return 0;
        }
        string tableName = MyTools.GetClassName(obj);
        string sql = "DELETE FROM " + tableName + " WHERE Id=@Id";
        OpenSqlite();
        SQLiteCommand cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.Parameters.Add("Id", GetDbType(id)).Value = id;
        int r = cmd.ExecuteNonQuery();
        CloseSqlite();
        return r;
      }
      catch { }
      return 0;
    }
    #endregion


    #region 打开/关闭数据库连接
    /// <summary>
    /// 打开数据库连接
    /// </summary>
    private void OpenSqlite()
    {
      // A new connection is built only when none is held, so nested calls share it. SetPassword
      // has to come before Open.
      if (conn==null)
      {
        conn = new SQLiteConnection("Data Source=" + name + ";Version=3;");
        if (Password != null)
        {
          conn.SetPassword(Password);
        }
        conn.Open();
      }
      
    }
    private void CloseSqlite()
    {
      if(conn!=null)
      {
        // ClearAllPools empties the pools of every SQLite connection in the process, not only this
        // one. Setting conn to null makes the next OpenSqlite build a fresh connection.
        Close();
        conn.Close();
        conn = null;
      }
    }

    public static void Close()
    {
      SQLiteConnection.ClearAllPools();
    }
    #endregion

    #endregion


  }

  /// <summary>
  /// GetAttribute reads this attribute. Type holds the SQL type text written after the column name,
  /// normally one of the constants below.
  /// </summary>
  public class SqliteColumn:Attribute
  {
    public const string INT = "INT";
    public const string VARCHAR256 = "VARCHAR(256)";
    public const string VARCHAR32 = "VARCHAR(32)";
    public const string TEXT = "TEXT";
    public const string DATETIME = "DATETIME";
    public const string BOOLEAN = "BOOLEAN";
    public string Type { get; set; }

    public SqliteColumn()
    {

    }
  }

  /// <summary>
  /// The class name and its properties Key and Value define a two-column table used as a string
  /// dictionary.
  /// </summary>
  public class SqliteKeyValues
  {
    [SqliteColumn(Type = SqliteColumn.VARCHAR256 )]
    public string Key { get; set; }

    [SqliteColumn(Type = SqliteColumn.TEXT)]
    public string Value { get; set; }

    public static bool Save(DbHelper db,string key,string value)
    {
      SqliteKeyValues obj = new SqliteKeyValues {
        Key=key,Value=value
      };
      // A null key becomes an empty string, and single quotes are doubled, so "it's" gives " where
      // Key='it''s'".
      string where = " where Key='" + (key ?? string.Empty).Replace("'", "''") + "'";
      //保存
      return db.InserOrUpdate(obj, where);
    }

    public static Dictionary<string,string> Query(DbHelper db)
    {
      Dictionary<string, string> keys = new Dictionary<string, string>();
      SqliteKeyValues obj = new SqliteKeyValues();
      // All rows are read. If a key appears more than once, the value of the last row read wins.
      List<SqliteKeyValues> values = db.Query(obj);
      foreach(var v in values)
      {
        if(keys.ContainsKey(v.Key))
        {
          keys[v.Key] = v.Value;
        }
        else
        {
          keys.Add(v.Key, v.Value);
        }
      }
      return keys;
    }
    
  }
  /// <summary>
  /// The file name and password for a DbHelper; a null password means the file is used without one.
  /// </summary>
  class SqliteConfig
  {
    public const string DB_NAME = "sqlite.data";
    public const string DB_PASSWORD = null;
  }
}
