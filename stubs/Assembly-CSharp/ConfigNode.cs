// Stand-in for the game (Kerbal Space Program), not the game itself: config nodes and the game
// database of cfg files and textures below a GameData folder. Parse, ToString, LoadFolder and
// Clear are the host's handles.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

public class ConfigNode
{
    public string name;
    private readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
    internal readonly List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode(string name = "")
    {
        this.name = name;
    }

    public string GetValue(string name) => values.Where(v => v.Key == name).Select(v => v.Value).FirstOrDefault();

    public string[] GetValues(string name) => values.Where(v => v.Key == name).Select(v => v.Value).ToArray();

    public ConfigNode[] GetNodes(string name) => nodes.Where(n => n.name == name).ToArray();

    public void AddValue(string name, object value)
    {
        values.Add(new KeyValuePair<string, string>(name, Convert.ToString(value, CultureInfo.InvariantCulture)));
    }

    public ConfigNode AddNode(string name)
    {
        ConfigNode node = new ConfigNode(name);
        nodes.Add(node);
        return node;
    }

    /// <summary>Reads cfg text: NAME { key = value }, nested nodes, // comments. Gives the root node.</summary>
    public static ConfigNode Parse(string text)
    {
        ConfigNode root = new ConfigNode("root");
        Stack<ConfigNode> open = new Stack<ConfigNode>();
        open.Push(root);
        string pendingName = "";
        foreach (string rawLine in text.Split('\n'))
        {
            int comment = rawLine.IndexOf("//", StringComparison.Ordinal);
            string line = comment >= 0 ? rawLine.Substring(0, comment) : rawLine;
            foreach (string piece in line.Replace("{", "\n{\n").Replace("}", "\n}\n").Split('\n'))
            {
                string token = piece.Trim();
                if (token == "{")
                {
                    open.Push(open.Peek().AddNode(pendingName));
                    pendingName = "";
                }
                else if (token == "}")
                {
                    if (open.Count > 1) open.Pop();
                }
                else if (token.Contains("="))
                {
                    int eq = token.IndexOf('=');
                    open.Peek().values.Add(new KeyValuePair<string, string>(
                        token.Substring(0, eq).Trim(), token.Substring(eq + 1).Trim()));
                }
                else if (token.Length > 0)
                {
                    pendingName = token;
                }
            }
        }
        return root;
    }

    public override string ToString()
    {
        StringBuilder text = new StringBuilder();
        Write(text, "");
        return text.ToString();
    }

    private void Write(StringBuilder text, string indent)
    {
        text.AppendLine(indent + name).AppendLine(indent + "{");
        foreach (KeyValuePair<string, string> value in values)
            text.AppendLine($"{indent}\t{value.Key} = {value.Value}");
        foreach (ConfigNode node in nodes) node.Write(text, indent + "\t");
        text.AppendLine(indent + "}");
    }
}

public class GameDatabase
{
    public static GameDatabase Instance { get; } = new GameDatabase();

    private readonly List<ConfigNode> configs = new List<ConfigNode>();
    private readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();

    public ConfigNode[] GetConfigNodes(string typeName) => configs.Where(n => n.name == typeName).ToArray();

    /// <summary>Null for an unknown url.</summary>
    public Texture2D GetTexture(string url, bool asNormalMap)
    {
        return textures.TryGetValue(url, out Texture2D texture) ? texture : null;
    }

    /// <summary>Host side: loads every *.cfg and registers every *.png below a GameData folder.</summary>
    public void LoadFolder(string gameData)
    {
        foreach (string file in Directory.GetFiles(gameData, "*.*", SearchOption.AllDirectories).OrderBy(f => f))
        {
            string url = file.Substring(gameData.Length).TrimStart('/', '\\').Replace('\\', '/');
            // Only .cfg and .png files are used here. A .png is registered under its path below
            // GameData without the extension, but its pixels are never read, so every texture is a
            // blank 1x1 one, unlike the game, which loads the image itself.
            if (file.EndsWith(".cfg", StringComparison.OrdinalIgnoreCase))
                configs.AddRange(ConfigNode.Parse(File.ReadAllText(file)).nodes);
            else if (file.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                textures[url.Substring(0, url.Length - 4)] = new Texture2D(1, 1);
        }
    }

    /// <summary>Host side: forgets every cfg node and texture.</summary>
    public void Clear()
    {
        configs.Clear();
        textures.Clear();
    }
}
