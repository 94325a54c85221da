/*
 * These static pass-throughs let script code read the document, install and common data folders
 * and the version, each returned unchanged by its RalveLin.CTool method.
 */
using System;


namespace CSharpForIP
{
    public class ApplicationEnvironment
    {
        public static string GetDocumentFolder()
        {
            return (RalveLin.CTool.GetDocumentFolder());
        }
        public static string GetInstallFolder()
        {
            return (RalveLin.CTool.GetInstallFolder());
        }
        public static string GetProgramDataFolder()
        {
            return RalveLin.CTool.GetMOBILECommonDataFolder();
        }
        public static string GetVersion()
        {
            return RalveLin.CTool.GetVersion();
        }
    }
}
