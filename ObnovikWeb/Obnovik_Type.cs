namespace ObnovikWeb
{
    // Each type's objects are stored in the table of the same name in lower case (Config/Obnovik-Server.sql)
    public enum Obnovik_Type
    {
        File,
        Alert,
        Alert_Type,
        Import_Frame
    }
}
