using System.IO;
namespace ObdeZo
{
    // Log dello scarico: ScriviLog appends descrizione to Log.txt in the working directory.
    public static class ScritturaLog
    {
        public static string descrizione = "";

        public static void ScriviLog()
        {
            File.AppendAllText("Log.txt", descrizione);
        }
    }
}
