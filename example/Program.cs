// The start of LorviRo: BepInEx's part (a GameObject gets the plug-ins, so their Awake runs; OnDestroy at the end) and
// the game's part (the stand-in world's boot, then its frame loop in real time). Each line typed on standard input goes to
// the game's console; what the console and the log print appears on standard output. "quit" or the end of input ends it.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using UnityEngine;

var bepinex = new GameObject("BepInEx_Manager");
Object.DontDestroyOnLoad(bepinex);
bepinex.AddComponent<ValheimMMO.MmoPlugin>();
bepinex.AddComponent<AdagasCruzadas.AdagasPlugin>();
bepinex.AddComponent<CysaNia.Plugin>();

GameHost.Boot();
Terminal.LineAdded += line => System.Console.WriteLine(line);

var lines = new BlockingCollection<string>();
new Thread(() =>
{
    string line;
    while ((line = System.Console.ReadLine()) != null) lines.Add(line);
    lines.CompleteAdding();
}) { IsBackground = true }.Start();

var clock = Stopwatch.StartNew();
double last = 0;
float landed = 0f;
while (true)
{
    // A typed line waits while the player is still on his way (a teleport lands after a short load)
    // and for a little over two seconds after he lands, as the world around him catches up and the game lets him teleport again.
    if (Player.m_localPlayer == null || Player.m_localPlayer.IsTeleporting()) landed = Time.time;
    bool busy = Time.time - landed < 2.5f;
    if (!busy && lines.TryTake(out var typed))
    {
        if (typed.Trim() == "quit") break;
        if (typed.Trim().Length > 0) global::Console.instance.TryRunCommand(typed.Trim());
    }
    else if (!busy && lines.IsCompleted) break;
    Thread.Sleep(15);
    double now = clock.Elapsed.TotalSeconds;
    GameHost.Frame((float)System.Math.Clamp(now - last, 0.001, 0.1));
    last = now;
}
Object.DestroyImmediate(bepinex);
