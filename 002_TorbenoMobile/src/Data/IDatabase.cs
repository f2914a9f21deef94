/*
 * Declares an async, disposable database contract: BeginTransaction opens a transaction and
 * CommitAsync completes it, plus raw SQL with argument arrays, typed inserts, queries and table
 * creation.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Torbeno.Mobile.Data
{
    public interface IDatabase : IDisposable
    {
        void BeginTransaction();
        Task CommitAsync();
        Task<int> ExecuteAsync(string sql, params object[] args);
        Task<T> ExecuteScalarAsync<T>(string sql, params object[] args);
        Task InsertAsync<T>(T record);
        Task InsertAsync<T>(IList<T> records);
        /// <summary>
        /// T needs a parameterless constructor, so a new T can be created for each result row.
        /// </summary>
        Task<IList<T>> QueryAsync<T>(string sql, params object[] args) where T : new();
        Task CreateTableAsync<T>() where T : new();
    }
}
