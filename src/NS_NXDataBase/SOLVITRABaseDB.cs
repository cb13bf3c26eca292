/*
 * Wraps one SQLite file for a single entity type T using sqlite-net. Construction creates the file
 * and T's table, and each later method opens its own short-lived connection, does one operation
 * and disposes it. The file path is the only shared state, so no connection or transaction spans
 * two calls.
 */
using SQLite;
using System.Collections.Generic;
using static SQLite.SQLite3;

namespace NS_NXDataBase
{
    public class SOLVITRABaseDB<T>
    {
        protected string dbFilePath;

        /// <summary>
        /// The path must be assigned first because both setup calls read it.
        /// </summary>
        public SOLVITRABaseDB(string _dbFile)
        {
            dbFilePath = _dbFile;
            CreateDB();
            CreateTable();
        }

        protected void CreateDB()
        {
            // Opening and disposing a connection here creates the database file when none exists.
            using (var db = new SQLiteConnection(dbFilePath, false)) { }
        }

        protected void CreateTable()
        {
            using (var db =
                new SQLiteConnection(dbFilePath, false))

            {
                db.CreateTable<T>();
            }
        }
        protected void EmptyTable()
        {
            using (var db =
                new SQLiteConnection(dbFilePath, false))

            {
                db.DeleteAll<T>();
            }
        }

        protected TableMapping GetMapping()
        {
            // A new mapping is built from T on each call, apart from the connection's own mapping
            // used in GetRecordCount.
            return new TableMapping(typeof(T));
        }

        public int GetRecordCount()
        {
            using (var db =
                new SQLiteConnection(dbFilePath, false))

            {
                var tableInfo = db.GetMapping(typeof(T));

                // The table name comes from T's mapping, so the count follows a renamed table; an
                // empty table gives 0.
                var query = string.Format("select count(*) from " + tableInfo.TableName);

                var count = db.ExecuteScalar<int>(query);

                return count;
            }
        }

        protected void DeleteItem(T t)
        {
            using (
                var db =
                    new SQLiteConnection(dbFilePath, false))

            {
                // Delete finds the row through T's primary key.
                db.Delete(t);
            }
        }

        public virtual void UpdateItem(T t)
        {
            using (
                var db =
                    new SQLiteConnection(dbFilePath, false))

            {
                db.Update(t);
            }
        }

        public void InsertItem(T t)
        {
            using (
                var db =
                    new SQLiteConnection(dbFilePath, false))

            {
                db.Insert(t);
            }
        }

        public void InsertAll(List<T> nList)
        {
            using (
                var db =
                    new SQLiteConnection(dbFilePath, false))

            {
                // sqlite-net runs this insert in one transaction by default, so a failure part-way
                // leaves none of the list inserted.
                db.InsertAll(nList);
            }
        }

        private static string Version = "v23.10.04";
    }

} 
