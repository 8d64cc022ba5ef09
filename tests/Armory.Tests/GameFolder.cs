/*
 * A fresh stand-in game folder with the built plug-in in BepInEx/plugins/Armory (and, unless told
 * otherwise, the demo pack in its packs folder), and a run of the stand-in host on it: the host is
 * started as its own process, as the README starts it, with the given lines on standard input.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace Armory.Tests;

internal sealed class GameFolder : IDisposable
{
    private static readonly string Output = AppContext.BaseDirectory;

    public string Root { get; } = Directory.CreateTempSubdirectory("armory-game-").FullName;
    public string PluginDir => Path.Combine(Root, "BepInEx", "plugins", "Armory");
    public string ConfigFile => Path.Combine(Root, "BepInEx", "config", "Armory.cfg");

    public GameFolder(bool demoPack = true)
    {
        Directory.CreateDirectory(PluginDir);
        File.Copy(Path.Combine(Output, "Armory.dll"), Path.Combine(PluginDir, "Armory.dll"));
        if (demoPack) CopyDemoPack(PackDir("demo"));
    }

    public string PackDir(string id) => Path.Combine(PluginDir, "packs", id);

    public static void CopyDemoPack(string target)
    {
        string source = Path.Combine(Output, "data", "packs", "demo");
        foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            string copy = Path.Combine(target, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(file, copy, true);
        }
    }

    /// <summary>Changes the demo pack's pack.json (or another pack's) in place.</summary>
    public void EditPack(Action<JsonObject> edit, string id = "demo")
    {
        string path = Path.Combine(PackDir(id), "pack.json");
        var json = JsonNode.Parse(File.ReadAllText(path)).AsObject();
        edit(json);
        File.WriteAllText(path, json.ToJsonString());
    }

    public void WriteConfig(string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
        File.WriteAllText(ConfigFile, text);
    }

    /// <summary>
    /// Runs the host to the end of the input and returns what it printed. A step is an input line,
    /// or an action that runs once the host has handled every line before it.
    /// </summary>
    public string Run(bool client, params object[] steps)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = Root,
        };
        start.ArgumentList.Add(Path.Combine(Output, "GameHost.dll"));
        start.ArgumentList.Add(Root);
        if (client) start.ArgumentList.Add("--client");
        using var process = Process.Start(start);
        var error = process.StandardError.ReadToEndAsync();
        var output = new System.Text.StringBuilder();
        foreach (object step in steps)
        {
            if (step is Action action)
            {
                // A tick's answer comes after everything written before it was handled.
                process.StandardInput.WriteLine("!tick");
                process.StandardInput.Flush();
                for (string line; (line = process.StandardOutput.ReadLine()) != null;)
                {
                    output.AppendLine(line);
                    if (line.StartsWith("tick: ")) break;
                }
                action();
            }
            else process.StandardInput.WriteLine(step);
        }
        process.StandardInput.Close();
        output.Append(process.StandardOutput.ReadToEnd());
        if (!process.WaitForExit(120_000))
        {
            process.Kill(true);
            throw new TimeoutException("host did not end: " + output);
        }
        return output + error.Result;
    }

    public void Dispose()
    {
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
