/*
 * Cleans and splits pasted text into file paths, and reads paths from the clipboard. The clipboard
 * content may be either a file-drop list or text that must consist entirely of existing, fully
 * qualified paths.
 */
using System.Runtime.InteropServices;
using System.Windows;

namespace PrismLoupe.App.Services;

/// <summary>处理路径输入与多行解析，不依赖 WPF 控件。</summary>
public static class PathInput
{
    /// <summary>
    /// Null becomes empty. Matching pairs of straight or curly quotes are stripped repeatedly, so
    /// "'C:\a b'" becomes C:\a b.
    /// </summary>
    public static string Clean(string input)
    {
        var value = (input ?? "").Trim();
        while (value.Length >= 2 && (value[0], value[^1])
            is ('"', '"') or ('\'', '\'') or ('“', '”') or ('‘', '’'))
            value = value[1..^1].Trim();
        return value;
    }

    /// <summary>
    /// Splits on newlines and semicolons, except inside a quote opened at the start of an entry,
    /// and drops empty entries; for example, "a;b";c gives a;b and c.
    /// </summary>
    public static string[] Split(string input)
    {
        var paths = new List<string>();
        var start = 0;
        // The closing quote being waited for, or '\0' outside quotes.
        var quote = '\0';
        void Add(int end)
        {
            var path = Clean(input[start..end]);
            if (path.Length > 0) paths.Add(path);
            start = end;
        }
        for (var i = 0; i < input.Length; i++)
        {
            var character = input[i];
            if (quote != '\0')
            {
                if (character == quote)
                {
                    // The closing quote ends the entry, so any text after it, up to the next
                    // separator, becomes a separate entry.
                    Add(i + 1);
                    quote = '\0';
                }
            }
            else if (character is '\r' or '\n' or ';')
            {
                // start is moved past the separator, where Add alone would leave it.
                Add(i); start = i + 1;
            }
            else if (i == start && char.IsWhiteSpace(character))
                start++;
            else if (i == start)
                quote = character switch
                {
                    '"' => '"',
                    '“' => '”',
                    '\'' => '\'',
                    '‘' => '’',
                    _ => '\0'
                };
        }
        // Flushes the last entry, including the text of an unclosed quote.
        Add(input.Length);
        return paths.ToArray();
    }

    /// <summary>使用路径专用分隔符生成可见包络；包含分隔符时加引号。</summary>
    public static string Join(IEnumerable<string> paths) => string.Join(';', paths.Select(path =>
        path.Contains(';') ? $"\"{path}\"" : path));

    public static string[] ClipboardFiles(bool includeFolders = false)
    {
        try
        {
            // A COMException from clipboard access gives an empty result.
            var data = Clipboard.GetDataObject();
            // File-drop lists are filtered to existing files, plus folders when includeFolders is
            // set.
            if (data?.GetData(DataFormats.FileDrop) is string[] files)
                return files.Where(path => File.Exists(path) || includeFolders && Directory.Exists(path)).ToArray();
            if (data?.GetData(DataFormats.UnicodeText) is not string text) return [];
            // 剪贴文件常以文本路径出现；文件夹不是媒体文件，仅作为导入来源传递。
            var paths = Split(text);
            // Text is accepted all or nothing: a single relative or missing path makes the result
            // empty.
            return paths.Length > 0 && paths.All(path => Path.IsPathFullyQualified(path) && (File.Exists(path) || includeFolders && Directory.Exists(path))) ? paths : [];
        }
        catch (COMException) { return []; }
    }
}
