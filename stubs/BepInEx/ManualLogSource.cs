// Stand-in for BepInEx's log source: writes each line to the console as BepInEx does.
using System;

namespace BepInEx.Logging;

public class ManualLogSource
{
    private readonly string sourceName;

    public ManualLogSource(string sourceName)
    {
        this.sourceName = sourceName;
    }

    public void LogInfo(object data) => Console.WriteLine($"[Info   :{sourceName}] {data}");

    public void LogWarning(object data) => Console.WriteLine($"[Warning:{sourceName}] {data}");
}
