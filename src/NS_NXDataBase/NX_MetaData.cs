/*
 * Builds a text label for the program's entry assembly from its name details followed by its
 * version number.
 */
using SQLite;

namespace NS_NXDataBase
{
    public static class NX_MetaData

    {
        public static string NX_GetAssembly_MetaData()
        {
            // AssemblyName.ToString gives the full display name, which already includes version,
            // culture and key token.
            string sName = System.Reflection.Assembly.GetEntryAssembly().GetName().ToString();
            string sVersion = System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString();
            return sName + " " + sVersion;
        }
    }
}
