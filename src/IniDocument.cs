/*
 * Reads and writes INI-style text as an ordered list of sections, each holding an ordered list of
 * name/value keys. Load walks the lines, switching the current section at bracketed headers and
 * assigning values through Section and Key. Both of those return the entry with that name or
 * append a new one, so repeated headers merge and a repeated key keeps its last value. ToString
 * writes the unnamed leading section without a header and ends every line with CRLF.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Dratara.Racs.Domain.MainModule.ExtensionObject.Export_INI {
  public class IniDocument {
    /// <summary>
    /// The unnamed section is always present and first, so keys that appear before any header land
    /// in it and are written out ahead of every header.
    /// </summary>
    private readonly List<IniSection> _sections =
      new List<IniSection> { new IniSection(string.Empty) };

    public static IniDocument Load(string text) {
      var document = new IniDocument();
      var section = document.Section(string.Empty);
      // Splitting on LF and then trimming a trailing CR accepts both LF and CRLF text.
      foreach (var line in text.Split('\n').Select(line => line.TrimEnd('\r'))) {
        if (line.StartsWith("[") && line.EndsWith("]")) {
          section = document.Section(line.Substring(1, line.Length - 2));
          continue;
        }
        // Nothing is trimmed, so the line "a = b" stores the key "a " with the value " b".
        var separator = line.IndexOf('=');
        // Blank lines and any other lines without '=' are skipped.
        if (separator < 0) {
          continue;
        }
        section.Key(line.Substring(0, separator)).Value =
          line.Substring(separator + 1);
      }
      return document;
    }

    public IniSection Section(string name) {
      // Names are matched exactly and case-sensitively by a linear search.
      var section = _sections.FirstOrDefault(element => element.Name == name);
      if (section == null) {
        section = new IniSection(name);
        _sections.Add(section);
      }
      return section;
    }

    public override string ToString() {
      var builder = new StringBuilder();
      foreach (var section in _sections) {
        // Skipping the header for the empty name makes leading keys round-trip as headerless
        // lines.
        if (section.Name.Length > 0) {
          builder.Append('[').Append(section.Name).Append("]\r\n");
        }
        foreach (var key in section.Keys) {
          builder.Append(key.Name).Append('=').Append(key.Value).Append("\r\n");
        }
      }
      return builder.ToString();
    }
  }

  public class IniSection {
    private readonly List<IniKey> _keys = new List<IniKey>();

    public IniSection(string name) {
      Name = name;
    }

    public string Name { get; }

    public IEnumerable<IniKey> Keys => _keys;

    public IniKey Key(string name) {
      var key = _keys.FirstOrDefault(element => element.Name == name);
      if (key == null) {
        key = new IniKey(name);
        _keys.Add(key);
      }
      return key;
    }
  }

  public class IniKey {
    public IniKey(string name) {
      Name = name;
    }

    public string Name { get; }
    public string Value { get; set; } = string.Empty;
  }
}
