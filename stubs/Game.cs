// Stand-in for the game's own classes that the plug-in and the example touch, in the global
// namespace as the game has them. The methods the plug-in hooks do nothing of the game's here;
// NoInlining keeps them patchable.
using System.Runtime.CompilerServices;
using UnityEngine;

public enum LevelWeatherType
{
    None = -1,
    DustClouds,
    Rainy,
    Stormy,
    Foggy,
    Flooded,
    Eclipsed,
}

public class SelectableLevel
{
    public int levelID;
    public string PlanetName;
    public string sceneName;
    public LevelWeatherType currentWeather = LevelWeatherType.None;
    public bool overrideWeather;
    public LevelWeatherType overrideWeatherType = LevelWeatherType.None;
}

public class EndOfGameStats
{
    public int daysSpent;
}

public class StartOfRound
{
    public static StartOfRound Instance;
    public SelectableLevel[] levels;
    public EndOfGameStats gameStats = new EndOfGameStats();
    public SelectableLevel currentLevel;
    public int currentLevelID;

    public StartOfRound()
    {
        Instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
    }

    // The game rolls each moon's weather here; WeatherRegistry does that in its place.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPlanetsWeather(int connectedPlayersOnServer = 0)
    {
    }

    // Called when the crew is fired.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetShip()
    {
    }
}

public class TimeOfDay
{
    public static TimeOfDay Instance;
    public int timesFulfilledQuota;

    public TimeOfDay()
    {
        Instance = this;
    }
}

public class GameNetworkManager
{
    public static GameNetworkManager Instance;
    public string currentSaveFileName;

    public GameNetworkManager()
    {
        Instance = this;
    }
}

public class TerminalNode : ScriptableObject
{
    public string displayText;
    public bool clearPreviousText;
    public int buyRerouteToMoon = -1;
    public int displayPlanetInfo = -1;
    public int buyItemIndex = -1;
    public int shipUnlockableID = -1;
    public int maxCharactersToType = 25;
    public string terminalEvent;
    public CompatibleNoun[] terminalOptions;
}

public class CompatibleNoun
{
    public TerminalNode result;
}

public class Terminal
{
    public TerminalNode currentNode;
    // What the screen shows.
    public string currentText;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadNewNode(TerminalNode node)
    {
        currentNode = node;
        currentText = TextPostProcess(node.displayText, node);
    }

    // The game fills its placeholders in here; these nodes have none.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string TextPostProcess(string modifiedDisplayText, TerminalNode node)
    {
        return modifiedDisplayText;
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB
    {
    }
}
