/*
 * Builds the root and database folder paths under the user's Personal folder for the chosen store
 * type. CreateRallaNoFS_Folders then makes any of them that are missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SQLite;

namespace NS_NXDataBase
{
    public class SOLVITRA_FolderSystemLayout
    {
        /// <summary>
        /// A separate type from SOLVITRAStaticParameters.NX_DMS_TYPE, despite having the same
        /// members, so values do not convert between them implicitly.
        /// </summary>
        public enum NX_DMS_TYPE
        {
            None,
            SOLVITRA,
            NX
        }
        string RallaNoDMS_Folder;
        public string RallaNoFS_AppCommonDB_Folder;
        public string RallaNoFS_IndividualSessionsDB_Folder;
        string RallaNoFS_TeamSessionsDB_Folder;
        List<string> RallaNoFS_Folders;

        /// <summary>
        /// Only builds the paths; nothing is created on disk until CreateRallaNoFS_Folders runs.
        /// </summary>
        public SOLVITRA_FolderSystemLayout(NX_DMS_TYPE nx_dms_state)
        {
            string myDocumentsPath = System.Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            // None sets no root, so the three paths below start with a bare backslash.
            switch (nx_dms_state)
            {
                case NX_DMS_TYPE.SOLVITRA:
                    RallaNoDMS_Folder = myDocumentsPath + "\\RallaNoDMS";
                    break;
                case NX_DMS_TYPE.NX:
                    RallaNoDMS_Folder = myDocumentsPath + "\\NX_Nautilus";
                    break;
            }
           
            // All three database folders sit directly under the chosen root, e.g.
            // Documents\RallaNoDMS\AppCommonDB.
            RallaNoFS_AppCommonDB_Folder = string.Format("{0}\\AppCommonDB", RallaNoDMS_Folder);
            RallaNoFS_IndividualSessionsDB_Folder = string.Format("{0}\\IndividualSessionsDB", RallaNoDMS_Folder);
            RallaNoFS_TeamSessionsDB_Folder = string.Format("{0}\\TeamSessionsDB", RallaNoDMS_Folder);

            // Lists the three subfolders that CreateRallaNoFS_Folders walks through.
            RallaNoFS_Folders = new List<string> { RallaNoFS_AppCommonDB_Folder, RallaNoFS_IndividualSessionsDB_Folder, RallaNoFS_TeamSessionsDB_Folder };
        }

        public void CreateRallaNoFS_Folders()
        {
            // The root is made first, before any subfolder is checked.
            if (!Directory.Exists(RallaNoDMS_Folder))
                Directory.CreateDirectory(RallaNoDMS_Folder);
            foreach (var dir in RallaNoFS_Folders)
            {
                // The existence check lets this run again without error once the folders exist.
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

            }
        }
    }
}
