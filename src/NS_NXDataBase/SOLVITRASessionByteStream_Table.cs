/*
 * Stores byte arrays as blob rows through sqlite-net, one connection per call. Each item exposes
 * its length in bytes and in mebibytes. UpdateItem inserts new items, GetAllItems loads every row,
 * and GetByteStreamItem hands back the first row or null.
 */
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace NS_NXDataBase
{
    public class SOLVITRASessionByteStreamItem
    {
        /// <summary>
        /// 1048576 is 1024 × 1024, so StreamSize is in mebibytes.
        /// </summary>
        private static double MegaByte = 1048576.0;

        [PrimaryKey, AutoIncrement]
        public int ID { get; set; }

        public byte[] ByteStream { get; set; }
        public double StreamSize
        {
            get
            {
                // For example, 524288 bytes gives 0.5.
                return ByteStream.Length / MegaByte;
            }
        }
        public Int64 StreamByteCount
        {
            get
            {
                return ByteStream.Length;
            }
        }

        public SOLVITRASessionByteStreamItem()
        {

        }
    }
    public class SOLVITRASessionByteStream_Table : SOLVITRABaseDB<SOLVITRASessionByteStreamItem>
    {
        public SOLVITRASessionByteStream_Table(string dbfilename) : base(dbfilename)
        {

        }

        /// <summary>
        /// ID 0 (a new item) inserts, and any other ID updates.
        /// </summary>
        public override void UpdateItem(SOLVITRASessionByteStreamItem nvi)
        {
            using (var db = new SQLiteConnection(dbFilePath, false))
            {
                // A new item keeps the int default of 0 and is inserted, while any other ID, even
                // a negative one, updates.
                if (nvi.ID == 0)
                    db.Insert(nvi);
                else
                    db.Update(nvi);
            }
        }

        public void GetAllItems(ref List<SOLVITRASessionByteStreamItem> nviList)
        {
            using (var db = new SQLiteConnection(dbFilePath, false))
            {
                var sqlline = string.Format("select * from SOLVITRASessionByteStreamItem");
                nviList = db.Query<SOLVITRASessionByteStreamItem>(sqlline);
            }
        }
        public SOLVITRASessionByteStreamItem GetByteStreamItem()
        {
            using (var db = new SQLiteConnection(dbFilePath, false))
            {
                var sqlline = string.Format("select * from SOLVITRASessionByteStreamItem");
                // There is no ORDER BY, so the row returned is the one SQLite yields first, and
                // every row's blob is read.
                var items = db.Query<SOLVITRASessionByteStreamItem>(sqlline);
                if (items.Count > 0)
                    return items[0];

            }
            // An empty table gives null.
            return null;
        }
    }
}
