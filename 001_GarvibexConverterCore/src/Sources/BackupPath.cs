namespace Garvibex.Converter.Core.Sources;

public static class BackupPath
{
    /// <summary>
    /// Returns the full path of an existing backup file. A SFhera backup must be a .rar or .zip
    /// archive; a Desk backup may have any extension.
    /// </summary>
    public static string Validate(string text, bool sfhera)
    {
        if (string.IsNullOrWhiteSpace(text)) throw new InvalidOperationException("Informe o arquivo de backup.");
        var path = Path.GetFullPath(text.Trim());
        if (!File.Exists(path)) throw new InvalidOperationException("Arquivo de backup não encontrado: " + path);
        if (sfhera && Path.GetExtension(path).ToLowerInvariant() is not (".rar" or ".zip"))
            throw new InvalidOperationException("O backup SFhera deve ser um arquivo .rar ou .zip.");
        return path;
    }
}
