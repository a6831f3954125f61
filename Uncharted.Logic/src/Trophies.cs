using System.Buffers.Binary;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;
namespace Uncharted.Logic;

#nullable enable

/// <summary>One trophy definition from a title's trophy catalogue.</summary>
public sealed record Trophy(int Id, string Grade, bool Hidden, string Name, string Detail)
{
}

/// <summary>A title's trophy catalogue.</summary>
public sealed record TrophySet(string NpCommId, string Title, string Detail, List<Trophy> Trophies, string Folder);

/// A game's trophy list from its game folder, and the unlocks the port records.
public static class Trophies
{
    /// Where a game's trophy files are unpacked; the page's pictures come from here.
    public static string CacheFolder(Paths p, string key) => Path.Combine(p.DataDir, "trophies", key);

    /// sce_sys/trophy/trophy0N.trp (N the game number less one), unpacked into CacheFolder and
    /// read from its TROP.SFM; null without the file or a TROP.SFM (an encrypted .ESFM is not read).
    public static TrophySet? Load(Paths p, JsonObject s, string key)
    {
        string folder = GameFiles.GameFolder(s, key);
        string trp = Path.Combine(folder, "sce_sys", "trophy", $"trophy0{Saves.GameNumber(key) - 1}.trp");
        if (folder.Length == 0 || !File.Exists(trp)) return null;
        byte[] d = File.ReadAllBytes(trp);
        if (BinaryPrimitives.ReadUInt32BigEndian(d) != 0xDCA24D00) return null;
        string cache = CacheFolder(p, key);
        Directory.CreateDirectory(cache);
        string? sfm = null;
        // Big-endian entries from 0x60: a NUL-padded 32-byte name, then offset and size as u64.
        int count = BinaryPrimitives.ReadInt32BigEndian(d.AsSpan(0x10)), size = BinaryPrimitives.ReadInt32BigEndian(d.AsSpan(0x14));
        for (int i = 0; i < count; i++)
        {
            var e = d.AsSpan(0x60 + i * size);
            string name = Path.GetFileName(Encoding.ASCII.GetString(e[..32]).TrimEnd('\0'));
            var file = d.AsSpan((int)BinaryPrimitives.ReadInt64BigEndian(e[32..]), (int)BinaryPrimitives.ReadInt64BigEndian(e[40..]));
            File.WriteAllBytes(Path.Combine(cache, name), file.ToArray());
            if (name == "TROP.SFM") sfm = Encoding.UTF8.GetString(file);
        }
        if (sfm == null) return null;
        // A signature comment may come before the XML, so reading starts at the list itself.
        var conf = XElement.Parse(sfm[sfm.IndexOf("<trophyconf")..]);
        return new((string?)conf.Element("npcommid") ?? "", (string?)conf.Element("title-name") ?? "",
            (string?)conf.Element("title-detail") ?? "",
            conf.Elements("trophy").Select(t => new Trophy((int)t.Attribute("id")!, (string?)t.Attribute("ttype") ?? "",
                (string?)t.Attribute("hidden") == "yes", (string?)t.Element("name") ?? "", (string?)t.Element("detail") ?? "")).ToList(),
            cache);
    }

    /// Trophy id to Unix seconds, from the port's record: a line "id seconds" per unlock.
    public static Dictionary<int, long> Unlocks(string userDir, string npCommId)
    {
        var unlocks = new Dictionary<int, long>();
        string file = Path.Combine(userDir, "trophies", npCommId + ".txt");
        if (!File.Exists(file)) return unlocks;
        foreach (var line in Saves.ReadTextShared(file).Split('\n'))
            if (line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries) is [var id, var when]
                && int.TryParse(id, out int n) && long.TryParse(when, out long seconds))
                unlocks[n] = seconds;
        return unlocks;
    }
}
