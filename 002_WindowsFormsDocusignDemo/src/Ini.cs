/*
 * Parses an INI-style file into a case-insensitive map of section to key/value pairs, answers
 * lookups from memory and rewrites the whole file on Save. Keys before any header belong to the
 * unnamed section, stored under the empty name, which GetSections hides and Save writes with no
 * header. WriteValue changes only memory until Save is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

public class Ini
{
    string file;
    Dictionary<string, Dictionary<string, string>> ini = new Dictionary<string, Dictionary<string, string>>(StringComparer.InvariantCultureIgnoreCase);
    public Ini(string file)
    {
        this.file = file;

        // A missing file leaves the map empty, without even the unnamed section; WriteValue
        // creates sections on demand.
        if (!File.Exists(file)) return;

        Load();
    }
    public void Load()
    {
        var lines = File.ReadAllText(this.file);

        Dictionary<string, string> section = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
        // Reloading replaces the unnamed section but keeps any named sections already in memory.
        ini[""] = section;

        // Lines are split on LF only; Trim strips the CR of a CRLF ending, so a blank CRLF line
        // becomes empty and is kept as a comment entry.
        foreach (var i in lines.Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries).Select((t, i) => new { idx = i, text = t.Trim() }))
        {

            var line = i.text;

            int idx;
            if (line.StartsWith(";") || string.IsNullOrWhiteSpace(line))
            {
                // Comments and blank lines are stored under ';' plus their line index, so each
                // gets its own key and Save can write the raw text back in place.
                section.Add(";" + i.idx, line);
            }
            else if (line.StartsWith("[") && line.EndsWith("]"))
            {
                // A header that appears twice goes on adding to the section it names.
                string name = line.Substring(1, line.Length - 2);
                if (!ini.TryGetValue(name, out section))
                {
                    section = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
                    ini[name] = section;
                }
            }

            else
            {
                idx = line.IndexOf("=");
                // A line with no '=' becomes a key with an empty value; otherwise the first '='
                // splits key from value, and a repeated key keeps the last value.
                if (idx == -1) section[line] = "";
                else section[line.Substring(0, idx).Trim()] = line.Substring(idx + 1).Trim();
            }
        }
    }
    public string GetValue(string key)
    {
        return GetValue(key, "", "");
    }
    public string GetValue(string key, string section)
    {
        return GetValue(key, section, "");
    }
    public string GetValue(string key, string section, string @default)
    {
        // A missing section or key yields the default, which the shorter overloads pass as an
        // empty string.
        if (!ini.ContainsKey(section)) return @default;
        if (!ini[section].ContainsKey(key)) return @default;
        return ini[section][key];
    }
    public void Save()
    {
        var lines = new StringBuilder();
        foreach (var section in ini)
        {
            if (section.Key != "")
            {
                lines.AppendFormat("[{0}]", section.Key);
                lines.AppendLine();
            }
            foreach (var sk in section.Value)
            {
                if (sk.Key.StartsWith(";"))
                {
                    lines.Append(sk.Value);
                    lines.AppendLine();
                    continue;
                }
                lines.AppendFormat("{0}={1}", sk.Key, sk.Value);
                lines.AppendLine();
            }
            // Adds one blank line after each section unless its last entry already produced one,
            // so repeated load and save don't grow the gaps; a section ending in 'a=1' plus CRLF
            // gets one extra CRLF.
            if (!endWithCRLF(lines))
                lines.AppendLine();
        }

        File.WriteAllText(this.file, lines.ToString());

    }

    bool endWithCRLF(StringBuilder sb)
    {
        // Checks for CRLF CRLF at the end, meaning an empty last line; with fewer than four
        // characters a single CRLF counts.
        if (sb.Length<4)
            return sb.Length >= 2 && sb[sb.Length - 2] == '\r' && sb[sb.Length - 1] == '\n';
        else
            return (sb[sb.Length - 4] == '\r'
                    && sb[sb.Length - 3] == '\n'
                    && sb[sb.Length - 2] == '\r'
                    && sb[sb.Length - 1] == '\n'
                    );
    }
    public void WriteValue(string key, string value)
    {
        WriteValue(key, "", value);
    }

    public void WriteValue(string key, string section, string value)
    {
        Dictionary<string, string> sec;
        if (!ini.ContainsKey(section))
        {
            sec = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
            ini.Add(section, sec);
        }
        else sec = ini[section];

        sec[key] = value;
    }

    public string[] GetKeys(string section)
    {
        if (!ini.ContainsKey(section)) return new string[] { };
        return ini[section].Keys.ToArray();
    }
    public string[] GetSections()
    {
        return ini.Keys.Where(t=>t!="").ToArray();
    }
}
