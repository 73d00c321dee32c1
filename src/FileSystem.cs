/// <summary>
/// Keeps a string key-value store in a text file, one "key|=|value" pair per CRLF-separated line.
/// SetValue reads the whole file into a dictionary, replaces the key and rewrites the whole file,
/// while GetValue rereads the file on every call. On read, any line that does not split into
/// exactly two parts is dropped.
/// </summary>
internal class FileSystem
{
    private string filePath;
    private string separator = "|=|";
    public FileSystem(string filePath)
    {
        this.filePath = filePath;
    }

    public async Task<bool> SetValue(string key, string value)
    {
        // A missing file makes ReadFile return null, so the first write starts from an empty
        // dictionary.
        var data = await ReadFile() ?? new Dictionary<string, string>();
        data[key] = value;
        return WriteFile(data);
    }

    public async Task<string?> GetValue(string key)
    {
        var data = await ReadFile();
        if (data == null) return null;
        return data.ContainsKey(key) ? data[key] : null;
    }

    private async Task<Dictionary<string, string>?> ReadFile()
    {
        if (!File.Exists(filePath)) return null;

        var data = new Dictionary<string, string>();
        string content = await File.ReadAllTextAsync(filePath);
        if (!string.IsNullOrEmpty(content))
        {
            foreach (var line in content.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = line.Split(separator);
                if (parts.Length == 2)
                {
                    data[parts[0]] = parts[1];
                }
            }
        }
        return data;
    }

    private bool WriteFile(Dictionary<string, string> data)
    {
        try
        {
            var lines = string.Join("\r\n", data.Select(kv => $"{kv.Key}{separator}{kv.Value}"));
            var dir = Path.GetDirectoryName(filePath)!;
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            File.WriteAllText(filePath, lines);
            return true;
        }
        catch
        {
            // Any failure, such as a denied directory or file write, becomes false instead of an
            // exception.
            return false;
        }
    }

    public void DeleteFile()
    {
        try { File.Delete(filePath); } catch { }
    }
}
