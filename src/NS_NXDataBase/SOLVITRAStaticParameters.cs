/*
 * Maps a store type to its database file extension and names the application database file.
 */
using SQLite;

namespace NS_NXDataBase
{
    public static class SOLVITRAStaticParameters
    {
        public enum NX_DMS_TYPE
        {
            None,
            SOLVITRA,
            NX
        }
        const string MTXDB_Extension = "mtxdb";
        const string NXDB_Extension = "nxdb";
        
        public static string NX_Get_DBExtension(NX_DMS_TYPE nx_dms_state)
        {
            string extensionchoice = "";
            // None matches neither case, so it gets an empty extension.
            switch (nx_dms_state)
            {
                case NX_DMS_TYPE.SOLVITRA:
                    extensionchoice = MTXDB_Extension;
                    break;
                case NX_DMS_TYPE.NX:
                    extensionchoice = NXDB_Extension;
                    break;
            }
            return extensionchoice;

        }
   
        /// <summary>
        /// Always uses the mtxdb extension, whatever the store type: the result is
        /// "SOLVITRAAppDB.mtxdb".
        /// </summary>
        public static string GetAppDBFilename()
        {
            return "SOLVITRAAppDB" + "." + MTXDB_Extension;
        }

    }
}
