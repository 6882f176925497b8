// 替代：厂商工具库 CN.AspNetCore.Utility（此处不可得），只含 JWTService 调用的成员。
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using System;

namespace CN.AspNetCore.Utility
{
    /// <summary>
    /// 接口返回结果
    /// </summary>
    public class ApiResult<T>
    {
        public int code { get; set; }
        public string message { get; set; }
        public T data { get; set; }
        public int pageindex { get; set; }
        public int pagesize { get; set; }
        public int totalcount { get; set; }
    }

    public static class CommonExtend
    {
        /// <summary>
        /// 程序数据库的连接串，由启动程序设置
        /// </summary>
        public static string ConnectionString { get; set; }

        /// <summary>
        /// 执行并返回结果，异常转为代码500
        /// </summary>
        public static ApiResult<T> GetResult<T>(Func<ApiResult<T>> func)
        {
            try
            {
                return func();
            }
            catch (Exception ex)
            {
                return new ApiResult<T>() { code = 500, message = ex.Message };
            }
        }

        /// <summary>
        /// 执行SQL语句，返回受影响的行数
        /// </summary>
        public static int ExecSql_I(string strSql)
        {
            using var connection = new SqliteConnection(ConnectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = strSql;
            return command.ExecuteNonQuery();
        }

        /// <summary>
        /// 转为JSON文本
        /// </summary>
        public static string ToJson(this object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }
    }

    /// <summary>
    /// 警告信息
    /// </summary>
    public class WarnLog : Exception
    {
        public WarnLog(string message) : base(message)
        {
        }
    }

    public static class Log
    {
        /// <summary>
        /// 取错误信息
        /// </summary>
        public static string GetErrorInfo(Exception ex)
        {
            return ex.Message;
        }
    }
}
