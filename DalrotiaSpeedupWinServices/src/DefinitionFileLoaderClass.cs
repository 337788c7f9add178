using System.IO;

namespace SpeedupInfo
{
    public interface IDefinitionFileLoader
    {
        void Load(out string content, string sdfFileName, string csvFileName);
    }

    /// <summary>
    /// Gives the text of the CSV profile table; the SQL Server Compact file is not read.
    /// </summary>
    public class DefinitionFileLoaderClass : IDefinitionFileLoader
    {
        public void Load(out string content, string sdfFileName, string csvFileName)
        {
            content = File.ReadAllText(csvFileName);
        }
    }
}
