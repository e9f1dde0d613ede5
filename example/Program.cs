// The host's part, as a host or a client process: loads the plug-in as BepInEx does and plays the
// game, WeatherRegistry, DawnLib and RouteRandom around it, reading terminal commands from stdin.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Dawn;
using MoonRotation;
using Newtonsoft.Json;
using RouteRandom.Helpers;
using Unity.Netcode;
using UnityEngine;
using WeatherRegistry;

// With no arguments, or a first argument other than "client", the process is the host; for
// example, "client 7777" starts a client that sends to the host on port 7777.
bool host = args.Length == 0 || args[0] != "client";
// The second argument is parsed with int.Parse, so a non-number stops the program here; the host
// prints net.Port after StartHost, which is the port a client must be given.
int port = args.Length > 1 ? int.Parse(args[1]) : 7777;
const string SaveFile = "LCSaveFile1";

// BepInEx's part.
new GameObject("BepInEx").AddComponent<Plugin>();

// The game's part.
string[] names = { "41-Experimentation", "220-Assurance", "56-Vow", "71-Gordion", "61-March", "20-Adamance", "85-Rend",
    "7-Dine", "21-Offense", "8-Titan", "68-Artifice", "44-Liquidation", "5-Embrion" };
// Each moon's id is its index in names; index 3 is given the scene "CompanyBuilding", which the
// "day" command keeps clear of weather.
SelectableLevel[] levels = names.Select((name, id) => new SelectableLevel
{
    levelID = id,
    PlanetName = name,
    sceneName = id == 3 ? "CompanyBuilding" : "Level" + id,
}).ToArray();
StartOfRound round = new StartOfRound { levels = levels, currentLevel = levels[0] };
// Nothing here keeps this object; the "quota" and "fired" commands reach it through
// TimeOfDay.Instance.
new TimeOfDay();
new GameNetworkManager { currentSaveFileName = SaveFile };
Terminal terminal = new Terminal();
NetworkManager net = new GameObject("NetworkManager").AddComponent<NetworkManager>();
net.Port = port;
if (host)
{
    net.StartHost();
}
else
{
    net.StartClient();
}
// The network is started and weather setup is marked finished before round.Start, so code hooked
// onto Start runs with both in place.
WeatherManager.IsSetupFinished = true;
round.Start();
Console.WriteLine((host ? "Host" : "Client") + " on loopback port " + net.Port + ". Commands: moons, route NAME, info NAME, random, day, quota, fired, quit.");

// Console.ReadLine blocks, so a background thread fills this queue while the main loop keeps
// running frames; IsBackground lets the process end on "quit" even with a read pending.
BlockingCollection<string> lines = new BlockingCollection<string>();
new Thread(() =>
{
    string typed;
    while ((typed = Console.ReadLine()) != null)
    {
        lines.Add(typed);
    }
    // At the end of input, CompleteAdding makes IsCompleted true once the queue is drained, which
    // ends the main loop.
    lines.CompleteAdding();
}) { IsBackground = true }.Start();

// Commands wait until 0.6 s after start and after each command, so frames and network messages are
// handled between them; lines typed meanwhile stay queued.
float due = Time.unscaledTime + 0.6f;
while (!lines.IsCompleted)
{
    GameObject.RunFrame();
    Thread.Sleep(20);
    string line;
    if (Time.unscaledTime < due || !lines.TryTake(out line))
    {
        continue;
    }
    // Split(' ', 2) keeps the whole rest as one word, so "route Vow" gives ["route", "Vow"];
    // Command returns false only for "quit".
    if (!Command(line.Trim().Split(' ', 2)))
    {
        break;
    }
    due = Time.unscaledTime + 0.6f;
}
net.Shutdown();

bool Command(string[] words)
{
    string verb = words[0].ToLowerInvariant();
    // Names are compared without their number prefix and ignoring case, so "vow" finds "56-Vow";
    // no match leaves level null.
    SelectableLevel level = words.Length > 1 ? levels.FirstOrDefault(l => Numberless(l).Equals(words[1].Trim(), StringComparison.OrdinalIgnoreCase)) : null;
    // The host-only check comes first, so a client is refused these verbs whatever follows them.
    if (!host && (verb == "day" || verb == "quota" || verb == "fired"))
    {
        Console.WriteLine("Only the host can do that.");
    }
    else if ((verb == "route" || verb == "info") && level == null)
    {
        Console.WriteLine("No moon called " + (words.Length > 1 ? words[1] : "that") + ".");
    }
    else if (verb == "moons")
    {
        // The catalogue passes every level through VisibleFilterStep.Filter, which the plug-in
        // postfixes, so only the moons it lets through are listed.
        string list = string.Concat(new VisibleFilterStep().Filter(levels.Select(l => new DawnMoonInfo { Level = l }))
            .Select(moon => "* " + Numberless(moon.Level) + Weather(moon.Level) + "\n"));
        Show(new TerminalNode { displayText = "\n\nWelcome to the exomoons catalogue.\nTo route the autopilot to a moon, use the word ROUTE.\n____________________________\n\n" + list });
    }
    else if (verb == "route")
    {
        Show(RouteNode(level));
    }
    else if (verb == "info")
    {
        // displayPlanetInfo carries the moon's id so that the prefix on LoadNewNode can tell which
        // moon the info page is about.
        Show(new TerminalNode { displayText = level.PlanetName + "\n----------------------\nConditions: " + Weather(level).Trim() + "\n", displayPlanetInfo = level.levelID });
    }
    else if (verb == "random")
    {
        // Each moon is offered to RouteRandom's ResultIsRealMoon, which the plug-in postfixes, so
        // only moons that pass are listed.
        Console.WriteLine("Random routing may pick: " + string.Join(", ", levels.Where(l => new CompatibleNoun { result = RouteNode(l) }.ResultIsRealMoon()).Select(Numberless)));
    }
    else if (verb == "day")
    {
        // WeatherRegistry's part: a weather for each moon, saved for the day, then the game's call.
        int day = ++round.gameStats.daysSpent;
        Random random = new Random();
        foreach (SelectableLevel l in levels)
        {
            // Next's upper bound is exclusive, so the cast takes values from -1 through 5; the
            // Company scene always gets None.
            WeatherController.ChangeWeather(l, l.sceneName == "CompanyBuilding" ? LevelWeatherType.None : (LevelWeatherType)random.Next(-1, 6));
        }
        // The day's weathers are saved under that day's key before SetPlanetsWeather, whose prefix
        // runs the clear-moon floor and can rewrite this entry.
        ES3.Save(Defaults.WeatherSaveKey + "-" + day, JsonConvert.SerializeObject(WeatherManager.CurrentWeathers.GetWeatherNames), SaveFile);
        round.SetPlanetsWeather();
        Console.WriteLine("Day " + day + ": " + string.Join(", ", levels.Select(l => Numberless(l) + " " + l.currentWeather)));
    }
    else if (verb == "quota")
    {
        Console.WriteLine("Quotas met: " + ++TimeOfDay.Instance.timesFulfilledQuota);
    }
    else if (verb == "fired")
    {
        // ResetShip runs first so that its postfix runs before the counters are zeroed.
        round.ResetShip();
        round.gameStats.daysSpent = 0;
        TimeOfDay.Instance.timesFulfilledQuota = 0;
        Console.WriteLine("Fired: days and quotas back to 0.");
    }
    else if (verb == "quit")
    {
        return false;
    }
    else if (verb != "")
    {
        Console.WriteLine("Unknown command " + verb + ".");
    }
    return true;
}

void Show(TerminalNode node)
{
    terminal.LoadNewNode(node);
    Console.WriteLine(terminal.currentText);
}

static string Numberless(SelectableLevel level)
{
    // A name with no hyphen gives IndexOf -1, so Substring(0) returns the whole name.
    return level.PlanetName.Substring(level.PlanetName.IndexOf('-') + 1);
}

static string Weather(SelectableLevel level)
{
    // A clear moon adds nothing; any other weather is appended, as in "Vow (Rainy)".
    return level.currentWeather == LevelWeatherType.None ? "" : " (" + level.currentWeather + ")";
}

static TerminalNode RouteNode(SelectableLevel level)
{
    // Routing takes two nodes: the first shows the cost and planet info with buyRerouteToMoon -2,
    // and only its confirm option carries the moon's id.
    TerminalNode confirm = new TerminalNode { displayText = "Routing autopilot to " + level.PlanetName + ".\n", buyRerouteToMoon = level.levelID };
    return new TerminalNode
    {
        displayText = "The cost to route to " + level.PlanetName + " is 0.\nPlease CONFIRM or DENY.\n",
        buyRerouteToMoon = -2,
        displayPlanetInfo = level.levelID,
        terminalOptions = new CompatibleNoun[] { new CompatibleNoun { result = confirm } },
    };
}
