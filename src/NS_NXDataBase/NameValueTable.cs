/*
 * Keeps name/value string pairs in a SQLite table through sqlite-net. Each method opens its own
 * connection on dbFilePath and disposes it before returning. Lookups by Name copy the first
 * matching row's ID and Value into the caller's object, and UpdateItem inserts or updates
 * according to that ID. Calling GetItem or FindItem before UpdateItem therefore makes an existing
 * name update its row instead of adding a second row with the same name.
 */
using SQLite;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace NS_NXDataBase
{
    /// <summary>
    /// Row type for sqlite-net; the queries below name its table NameValueItem.
    /// </summary>
    public class NameValueItem
    {
        [PrimaryKey, AutoIncrement]
        public int ID { get; set; }
        /// <summary>
        /// Declares a column length of 30 in the schema sqlite-net builds for this property.
        /// </summary>
        [MaxLength(30)]
        public string Name { get; set; }
        [MaxLength(30)]
        public string Value { get; set; }


        public NameValueItem()
        {
            // -1 marks an item not yet stored, so UpdateItem inserts it.
            ID = -1;
            Name = "";
        }

        /// <summary>
        /// A null Value concatenates as empty, so a new item prints as "Name:" with nothing after
        /// the colon.
        /// </summary>
        public override string ToString()
        {
            return Name + ":" + Value;
        }


    }
    public class NameValueTable : SOLVITRABaseDB<NameValueItem>
    {

        public NameValueTable(string dbfilename) : base(dbfilename)
        {

        }

        /// <summary>
        /// An ID of 0 or below (a new item has -1) marks a row not yet stored, so it is inserted and
        /// sqlite-net writes the new key back into nvi.ID. Any other ID updates the row with that key.
        /// </summary>
        public override void UpdateItem(NameValueItem nvi)
        {
            using (var db = new SQLiteConnection(dbFilePath, false))
            {
                if (nvi.ID <= 0)
                    db.Insert(nvi);
                else
                    db.Update(nvi);
            }
        }
        public void GetItem(NameValueItem nvi)
        {
            using (var db = new SQLiteConnection(dbFilePath, false))
            {
                var sqlline = "select * from NameValueItem where Name=?";
                // A null Name is sent as an empty string, and only the first of any duplicate
                // names is used.
                var items = db.Query<NameValueItem>(sqlline, nvi.Name ?? "");
                // With no match the item is left as it was, so a new item keeps ID -1.
                if (items.Count > 0)
                {
                    nvi.ID = items[0].ID;
                    nvi.Value = items[0].Value;
                }
            }
        }

        /// <summary>
        /// Same lookup as GetItem, but it also reports whether a row was found.
        /// </summary>
        public bool FindItem(NameValueItem nvi)
        {
            using (var db = new SQLiteConnection(dbFilePath, false))
            {
                var sqlline = "select * from NameValueItem where Name=?";
                var items = db.Query<NameValueItem>(sqlline, nvi.Name ?? "");
                if (items.Count > 0)
                {
                    nvi.ID = items[0].ID;
                    nvi.Value = items[0].Value;
                    return true;
                }
            }
            return false;
        }

        public void GetAllItems(ref List<NameValueItem> nviList)
        {
            using (var db = new SQLiteConnection(dbFilePath, false))
            {
                var sqlline = string.Format("select * from NameValueItem");
                // Replaces the caller's list reference with a new list.
                nviList = db.Query<NameValueItem>(sqlline);
            }
        }
        public void GetItemList(string forName,ref List<NameValueItem> nviList)
        {
            using (var db = new SQLiteConnection(dbFilePath, false))
            {
                // Value is text, so the sort is by characters, e.g. "10" comes before "9".
                var sqlline = "select * from NameValueItem where Name=? order by Value";
                nviList = db.Query<NameValueItem>(sqlline, forName ?? "");
            }
        }

    }
}
