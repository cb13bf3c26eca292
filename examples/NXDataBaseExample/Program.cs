using System;
using System.Collections.Generic;
using System.IO;
using NS_NXDataBase;

namespace NXDataBaseExample
{
    /// <summary>
    /// Example: builds the folder layout, stores name=value settings in the app database and one
    /// session file as a blob, and prints what it reads back.
    /// Usage: NXDataBaseExample SESSION_FILE name=value [name=value ...]
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: NXDataBaseExample SESSION_FILE name=value [name=value ...]");
                return 2;
            }
            Console.WriteLine(NX_MetaData.NX_GetAssembly_MetaData());

            var layout = new SOLVITRA_FolderSystemLayout(SOLVITRA_FolderSystemLayout.NX_DMS_TYPE.SOLVITRA);
            layout.CreateRallaNoFS_Folders();
            // The layout's paths use backslashes; SQLite opens files natively, so it gets them with
            // this system's separator.
            string appDb = Native(layout.RallaNoFS_AppCommonDB_Folder + "\\" + SOLVITRAStaticParameters.GetAppDBFilename());
            Console.WriteLine("App database: " + appDb);

            var settings = new NameValueTable(appDb);
            for (int i = 1; i < args.Length; i++)
            {
                string[] pair = args[i].Split(new[] { '=' }, 2);
                // ID 0 inserts; a name already stored is found and updated.
                var item = new NameValueItem { ID = 0, Name = pair[0] };
                settings.FindItem(item);
                item.Value = pair[1];
                settings.UpdateItem(item);
            }
            for (int i = 1; i < args.Length; i++)
            {
                var item = new NameValueItem { Name = args[i].Split('=')[0] };
                settings.GetItem(item);
                var sameName = new List<NameValueItem>();
                settings.GetItemList(item.Name, ref sameName);
                Console.WriteLine("{0} (ID {1}, {2} row(s) named so)", item, item.ID, sameName.Count);
            }
            Console.WriteLine("Settings stored: {0}", settings.GetRecordCount());

            string sessionFile = args[0];
            string sessionDb = Native(layout.RallaNoFS_IndividualSessionsDB_Folder + "\\" + Path.GetFileNameWithoutExtension(sessionFile) + "." +
                SOLVITRAStaticParameters.NX_Get_DBExtension(SOLVITRAStaticParameters.NX_DMS_TYPE.SOLVITRA));
            var sessions = new SOLVITRASessionByteStream_Table(sessionDb);
            SOLVITRASessionByteStreamItem session = sessions.GetByteStreamItem() ?? new SOLVITRASessionByteStreamItem { ID = 0 };
            session.ByteStream = File.ReadAllBytes(sessionFile);
            sessions.UpdateItem(session);
            SOLVITRASessionByteStreamItem stored = sessions.GetByteStreamItem();
            Console.WriteLine("Session database: " + sessionDb);
            Console.WriteLine("Session stored: {0} bytes, StreamSize {1:0.000000} MiB", stored.StreamByteCount, stored.StreamSize);
            return 0;
        }

        static string Native(string path)
        {
            return path.Replace('\\', Path.DirectorySeparatorChar);
        }
    }
}
