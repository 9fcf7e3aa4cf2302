// The host's part: loads FishermansFixes as BepInEx does, then plays a small Valheim session through the
// stand-ins in stubs/, one command a line from standard input (see README.md).
using System;
using System.Collections.Concurrent;
using System.Threading;

string config = null, host = null;
int port = 0;
bool server = false, vanilla = false;
for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
    case "--config": config = args[++i]; break;
    case "--server": server = true; port = int.Parse(args[++i]); break;
    case "--connect": string[] address = args[++i].Split(':'); host = address[0]; port = int.Parse(address[1]); break;
    case "--vanilla": vanilla = true; break;
    }
}
if (config == null)
{
    Console.Error.WriteLine("usage: Example --config DIR [--server PORT | --connect HOST:PORT] [--vanilla]");
    return 2;
}

Game game = new Game(config, vanilla, server ? port : 0, host, port);
BlockingCollection<string> lines = new BlockingCollection<string>();
new Thread(() => { string line; while ((line = Console.ReadLine()) != null) lines.Add(line); lines.CompleteAdding(); }) { IsBackground = true }.Start();
while (true)
{
    game.Frame();
    string command;
    if (lines.TryTake(out command, 33))
    {
        if (command.Trim() == "quit") break;
        string output = game.Execute(command);
        if (output != null) Console.WriteLine(output);
    }
    else if (lines.IsCompleted) break;
}
game.Quit();
return 0;
