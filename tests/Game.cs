using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// One run of the program as a user runs it: the scene, the player in fast mode and a console whose
/// screen is kept; optionally the exchange replacement on a free port. Open again to restart the
/// program with the same working folder, so the same prefs file.
/// </summary>
public sealed class Game : IDisposable
{
    public static readonly string Root = FindRoot();
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "bot-" + Guid.NewGuid().ToString("N"));
    public ExchangeServer Exchange;
    public StringWriter Screen;
    public Core Core;
    readonly string webBase;

    static string FindRoot()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "TradingBot.slnx"))) dir = Path.GetDirectoryName(dir);
        return dir;
    }

    static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>With exchange false, requests go to a free local port where nothing listens.</summary>
    public Game(bool exchange = false, Action<ExchangeServer> setup = null)
    {
        Directory.CreateDirectory(Path.Combine(Dir, "Assets", "Resources"));
        File.Copy(Path.Combine(Root, "Assets", "Resources", "minInfo.txt"), Path.Combine(Dir, "Assets", "Resources", "minInfo.txt"));
        int port = FreePort();
        if (exchange)
        {
            Exchange = new ExchangeServer(Path.Combine(Root, "stubs", "Exchange", "exchange.json"), port);
            setup?.Invoke(Exchange);
            Exchange.Start();
        }
        webBase = "http://127.0.0.1:" + port;
        Open();
    }

    public void Open()
    {
        Environment.CurrentDirectory = Dir;
        Player.Reset();
        UnityWebRequest.redirectBase = webBase;
        Player.fast = true;
        Screen = new StringWriter();
        Player.Out = Screen;
        Core = Scene.Build();
    }

    /// <summary>Types each console line, a frame apiece.</summary>
    public void Do(params string[] lines)
    {
        foreach (var line in lines)
        {
            Player.Enqueue(line);
            Player.Frame();
        }
    }

    public string Text => Screen.ToString();

    /// <summary>Runs until the screen shows the text, failing after the given game seconds.</summary>
    public void Until(string text, double seconds = 10)
    {
        Assert.True(Player.RunUntil(() => Text.Contains(text), seconds), "the screen never showed: " + text);
    }

    /// <summary>The screen from here on.</summary>
    public void Clear() => Screen.GetStringBuilder().Clear();

    public void Run(double seconds) => Player.RunFor(seconds);

    public string Show(string obj)
    {
        Clear();
        Do("show " + obj);
        return Text.Split('\n').First(l => l.StartsWith(obj + " = ")).Substring(obj.Length + 3).TrimEnd('\r');
    }

    /// <summary>The log file as written so far.</summary>
    public string Log
    {
        get
        {
            UnityEngine.Debug.Log("");
            using (var f = new FileStream(Path.Combine(Dir, "Player.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return new StreamReader(f).ReadToEnd();
        }
    }

    public JsonElement Prefs => JsonDocument.Parse(File.ReadAllText(Path.Combine(Dir, "PlayerPrefs.json"))).RootElement;

    public void Dispose()
    {
        Exchange?.Dispose();
        Environment.CurrentDirectory = Root;
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
