/*
 * Adapts a synchronous SQLite connection to the asynchronous IDatabase interface by running most
 * calls on the thread pool through Task.Run, while BeginTransaction and Dispose run directly on
 * the caller's thread.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SQLite;

namespace Torbeno.Mobile.Data
{
    // WP8: uses synchronous native SQLite API, with async interface wrappers
    public class DatabaseWP8 : IDatabase, IDisposable
    {
        #region IDatabase implementation

        /// <summary>
        /// The wrapped connection. Dispose disposes it, so this instance owns it once constructed.
        /// </summary>
        readonly SQLite.SQLiteConnection db;

        public DatabaseWP8(SQLite.SQLiteConnection db)
        {
            this.db = db;
        }

        public Task<int> ExecuteAsync(string sql, params object[] args)
        { 
            // Each Task.Run wrapper returns a task that completes when the blocking call finishes
            // and carries its result or exception.
            return Task.Run(()=>db.Execute(sql, args));
        }

        public Task InsertAsync<T>(T record)
        {
            return Task.Run(()=>db.Insert(record));
        }

        public Task InsertAsync<T>(IList<T> records)
        {
            return Task.Run(()=>db.InsertAll(records));
        }

        public Task UpdateAsync()
        {
            return Task.Run(()=>db.Update(new object()));
        }

        public Task<IList<T>> QueryAsync<T>(string sql, params object[] args) where T : new()
        {
            return Task.Run<IList<T>>(()=>db.Query<T>(sql, args));
        }

        public void Dispose()
        {
            db.Dispose();
        }

        /// <summary>
        /// Begins synchronously, while the matching commit runs on the thread pool.
        /// </summary>
        public void BeginTransaction()
        {
            db.BeginTransaction();
        }

        public Task CommitAsync()
        {
            return Task.Run(()=>db.Commit());
        }

        public Task CreateTableAsync<T>() where T : new()
        {
            // Tables are created with implicit indexes and auto-incrementing primary keys.
            return Task.Run(()=>db.CreateTable<T>(CreateFlags.ImplicitIndex | CreateFlags.AutoIncPK));
        }
        public Task<T> ExecuteScalarAsync<T>(string sql, params object[] args)
        {
            return Task.Run(()=>db.ExecuteScalar<T>(sql, args));
        }


        #endregion
    }
}
