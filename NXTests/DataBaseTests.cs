/*
 * Exercises the database layer against throwaway files: a name/value settings table, a single-row
 * session byte-stream table, and the static helpers for folders and file extensions. Each table
 * test builds its table on a fresh temp file from NewDbFile, so no test sees another test's rows.
 * The last test also launches the example program under mono and reads its standard output,
 * because the metadata it prints names the entry assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using NS_NXDataBase;
using Xunit;

namespace NXTests
{
    public class DataBaseTests
    {
        /// <summary>
        /// Gives a new path in the temp folder on every call, using a GUID without hyphens, so each
        /// table starts empty; nothing here deletes these files afterwards.
        /// </summary>
        static string NewDbFile()
        {
            return Path.Combine(Path.GetTempPath(), "nxdb_" + Guid.NewGuid().ToString("N") + ".mtxdb");
        }

        /// <summary>
        /// Inserts through UpdateItem with ID 0 and returns the same instance, so the caller can
        /// read the positive ID that the tests expect UpdateItem to write back into it.
        /// </summary>
        static NameValueItem Stored(NameValueTable table, string name, string value)
        {
            var item = new NameValueItem { ID = 0, Name = name, Value = value };
            table.UpdateItem(item);
            return item;
        }

        [Fact]
        public void Settings_InsertFindUpdateListAndCount()
        {
            var table = new NameValueTable(NewDbFile());
            // Two rows share the name "lap"; duplicates are kept as separate records, which the
            // count of 3 below confirms.
            NameValueItem lap9 = Stored(table, "lap", "9");
            Stored(table, "lap", "10");
            Stored(table, "driver", "Kim");
            Assert.True(lap9.ID > 0);
            Assert.Equal(3, table.GetRecordCount());

            // FindItem looks up by Name alone and on success fills in ID and Value, so updating
            // the found item rewrites that record instead of adding one, and the count stays 3.
            var found = new NameValueItem { Name = "driver" };
            Assert.True(table.FindItem(found));
            found.Value = "Ana";
            table.UpdateItem(found);
            var readBack = new NameValueItem { Name = "driver" };
            table.GetItem(readBack);
            Assert.Equal((found.ID, "Ana"), (readBack.ID, readBack.Value));
            Assert.Equal(3, table.GetRecordCount());

            // For an unknown name FindItem returns false, and GetItem sets ID to -1 while leaving
            // Value as the caller set it.
            var missing = new NameValueItem { Name = "team", Value = "unchanged" };
            Assert.False(table.FindItem(missing));
            table.GetItem(missing);
            Assert.Equal((-1, "unchanged"), (missing.ID, missing.Value));

            // GetItemList returns rows of one name newest first ("10" before "9"), while
            // GetAllItems keeps insertion order; ToString joins Name and Value with a colon, and
            // the second "lap" row keeps the updated "Ana" row after it.
            var laps = new List<NameValueItem>();
            table.GetItemList("lap", ref laps);
            Assert.Equal(new[] { "10", "9" }, laps.Select(i => i.Value));
            var all = new List<NameValueItem>();
            table.GetAllItems(ref all);
            Assert.Equal(new[] { "lap:9", "lap:10", "driver:Ana" }, all.Select(i => i.ToString()));

            // A newly made item (ID -1) is stored too.
            table.UpdateItem(new NameValueItem { Name = "team", Value = "blue" });
            var team = new NameValueItem { Name = "team" };
            Assert.True(table.FindItem(team));
            Assert.Equal("blue", team.Value);
        }

        [Fact]
        public void SessionBlob_ComesBackWhole_WithItsSizeInMiB()
        {
            // A new table holds no row, so GetByteStreamItem gives null instead of an empty item.
            var table = new SOLVITRASessionByteStream_Table(NewDbFile());
            Assert.Null(table.GetByteStreamItem());

            // Stores 3 MiB of varied bytes (i * 31 wraps modulo 256), then updates the same item
            // with only the first 1 MiB; the read-back must be the shorter stream and not a mix of
            // the two.
            byte[] session = Enumerable.Range(0, 3 * 1048576).Select(i => (byte)(i * 31)).ToArray();
            var item = new SOLVITRASessionByteStreamItem { ID = 0, ByteStream = session };
            table.UpdateItem(item);
            item.ByteStream = session.Take(1048576).ToArray();
            table.UpdateItem(item);

            SOLVITRASessionByteStreamItem back = table.GetByteStreamItem();
            Assert.Equal(item.ByteStream, back.ByteStream);
            // StreamSize is in MiB: 1048576 bytes / 1048576 gives 1.0, while StreamByteCount keeps
            // the exact count; Single confirms the update replaced the row instead of adding a
            // second one.
            Assert.Equal(1.0, back.StreamSize);
            Assert.Equal(1048576L, back.StreamByteCount);
            var all = new List<SOLVITRASessionByteStreamItem>();
            table.GetAllItems(ref all);
            Assert.Single(all);
        }

        [Fact]
        public void FolderLayout_ExtensionsAppDbNameAndEntryAssembly()
        {
            // Each DMS type maps to its own extension and None maps to an empty string; the app
            // database name carries the SOLVITRA extension.
            Assert.Equal("mtxdb", SOLVITRAStaticParameters.NX_Get_DBExtension(SOLVITRAStaticParameters.NX_DMS_TYPE.SOLVITRA));
            Assert.Equal("nxdb", SOLVITRAStaticParameters.NX_Get_DBExtension(SOLVITRAStaticParameters.NX_DMS_TYPE.NX));
            Assert.Equal("", SOLVITRAStaticParameters.NX_Get_DBExtension(SOLVITRAStaticParameters.NX_DMS_TYPE.None));
            Assert.Equal("SOLVITRAAppDB.mtxdb", SOLVITRAStaticParameters.GetAppDBFilename());

            // Folders go under the user's Personal folder in NX_Nautilus; a second
            // CreateRallaNoFS_Folders call must keep what the folders already hold, which the
            // marker file checks.
            var layout = new SOLVITRA_FolderSystemLayout(SOLVITRA_FolderSystemLayout.NX_DMS_TYPE.NX);
            layout.CreateRallaNoFS_Folders();
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "NX_Nautilus");
            foreach (string folder in new[] { "AppCommonDB", "IndividualSessionsDB", "TeamSessionsDB" })
                Assert.True(Directory.Exists(Path.Combine(root, folder)), folder);
            string kept = Path.Combine(root, "AppCommonDB", "kept.txt");
            File.WriteAllText(kept, "left as it is");
            layout.CreateRallaNoFS_Folders();
            Assert.Equal("left as it is", File.ReadAllText(kept));

            // The metadata names the entry assembly, so it is read from the example program as a user
            // runs it.
            var run = Process.Start(new ProcessStartInfo("mono", "NXDataBaseExample.exe NXDataBaseExample.exe lap=7")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Stdout is read to the end before WaitForExit so that a full pipe cannot stall the
            // child; the output must start with the entry assembly's full name and version and
            // echo the lap=7 argument back as lap:7.
            string output = run.StandardOutput.ReadToEnd();
            run.WaitForExit();
            Assert.StartsWith("NXDataBaseExample, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null 1.0.0.0", output);
            Assert.Contains("lap:7", output);
        }
    }
}
