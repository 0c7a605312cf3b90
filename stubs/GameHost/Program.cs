// Stand-in for GTA V running ScriptHookVDotNet: loads the Script classes of the DLLs named on the command line,
// ticks each on its fiber about 60 times a second, raises Aborted on quit, and plays the commands typed on standard input.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using GTA;
using GTA.Math;

namespace GameHost
{
    static class Program
    {
        const int FrameMs = 16;
        const int WaitForTimeoutMs = 60000;

        static readonly List<Script> Scripts = new List<Script>();
        static readonly Stopwatch Clock = Stopwatch.StartNew();
        static int _waitUntil;
        static string _waitFor;
        static int _waitForUntil;

        static void Main(string[] args)
        {
            GameWorld.Output = Print;
            Print("GTA V stand-in, " + (GameWorld.Enhanced ? "Enhanced" : "Legacy") + " edition");
            foreach (string path in args)
            {
                foreach (Type type in Assembly.LoadFrom(path).GetTypes().Where(t => t.IsSubclassOf(typeof(Script)) && !t.IsAbstract))
                {
                    Scripts.Add((Script)Activator.CreateInstance(type));
                    Print("[host] loaded " + type.Name);
                }
            }

            var input = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    input.Add(line);
                }

                input.CompleteAdding();
            }) { IsBackground = true }.Start();

            while (true)
            {
                GameWorld.GameTime = (int)Clock.ElapsedMilliseconds;
                if (!RunCommands(input))
                {
                    break;
                }

                GameWorld.BeginFrame();
                foreach (Script s in Scripts)
                {
                    s.Step();
                }

                GameWorld.EndFrame();
                int left = FrameMs - ((int)Clock.ElapsedMilliseconds - GameWorld.GameTime);
                if (left > 0)
                {
                    Thread.Sleep(left);
                }
            }

            foreach (Script s in Scripts)
            {
                s.Abort();
            }

            GameWorld.EndFrame();
            Print("[host] scripts aborted");
            Print(GameWorld.Status());
        }

        static void Print(string line)
        {
            Console.WriteLine(line);
            if (_waitFor != null && line.Contains(_waitFor))
            {
                _waitFor = null;
            }
        }

        // runs the typed commands due this frame; false once the game quits
        static bool RunCommands(BlockingCollection<string> input)
        {
            while (true)
            {
                if (_waitFor != null && GameWorld.Status().Contains(_waitFor))
                {
                    _waitFor = null;
                }

                if (_waitFor != null && GameWorld.GameTime >= _waitForUntil)
                {
                    Print("[host] timed out waiting for: " + _waitFor);
                    _waitFor = null;
                }

                if (_waitFor != null || GameWorld.GameTime < _waitUntil)
                {
                    return true;
                }

                string line;
                if (!input.TryTake(out line))
                {
                    return !input.IsCompleted;
                }

                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }

                Print("> " + line);
                if (!Run(line.Split(new[] { ' ' }, 2)[0], line.Contains(" ") ? line.Substring(line.IndexOf(' ') + 1) : ""))
                {
                    return false;
                }
            }
        }

        static float F(string s)
        {
            return float.Parse(s, CultureInfo.InvariantCulture);
        }

        static bool Run(string command, string rest)
        {
            Ped player = GameWorld.ThePlayer.Character;
            string[] a = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            switch (command)
            {
                case "goto":
                    player.Position = new Vector3(F(a[0]), F(a[1]), F(a[2]));
                    break;
                case "vehicle":
                    player.CurrentVehicle = World.CreateVehicle(new Model(a[0]), player.Position, player.Heading);
                    break;
                case "exit":
                    Vector3 p = player.Position;
                    player.CurrentVehicle = null;
                    player.Position = new Vector3(p.X + 2f, p.Y, p.Z);
                    break;
                case "press":
                    GameWorld.ContextPressed = true;
                    break;
                case "back":
                    CarmodShop.BackOut();
                    break;
                case "wanted":
                    GameWorld.ThePlayer.WantedLevel = int.Parse(a[0]);
                    break;
                case "key":
                    Scripts.ForEach(s => s.PressKey((Keys)Enum.Parse(typeof(Keys), a[0])));
                    break;
                case "pause":
                case "resume":
                    Script script = Scripts.First(s => s.GetType().Name == a[0]);
                    if (command == "pause")
                    {
                        script.Pause();
                    }
                    else
                    {
                        script.Resume();
                    }

                    break;
                case "reload-script":
                    CarmodShop.Reload();
                    break;
                case "remove-script":
                case "restore-script":
                    CarmodShop.SetPresent(command == "restore-script");
                    break;
                case "drop-keeper":
                    CarmodShop.DropKeeper();
                    break;
                case "wait":
                    _waitUntil = GameWorld.GameTime + int.Parse(a[0]);
                    break;
                case "waitfor":
                    _waitFor = rest;
                    _waitForUntil = GameWorld.GameTime + WaitForTimeoutMs;
                    break;
                case "status":
                    Print(GameWorld.Status());
                    break;
                case "quit":
                    return false;
                default:
                    Print("[host] unknown command: " + command);
                    break;
            }

            return true;
        }
    }
}
