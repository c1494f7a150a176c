namespace BRIVERIAMiraCast
{
    /// <summary>Keeps the path of the player's ini file.</summary>
    public class INIClass
    {
        public string Path;

        public void IniFile(string path)
        {
            Path = path;
        }
    }
}
