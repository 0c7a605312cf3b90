// Stand-in for GTA V running ScriptHookVDotNet: loads the Script classes of the DLLs named on the command line,
// ticks each on its fiber about 60 times a second, raises Aborted on quit, and plays the commands typed on standard input.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using GTA;
using GTA.Math;

namespace GameHost
{
    static class Program
    {
        const int FrameMs = 16;
        const int WaitForTimeoutMs = 60000;

        static readonly List<Script> Scripts = new List<Script>();
        static readonly List<Type> Types = new List<Type>();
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
                Type[] types = Assembly.LoadFrom(path).GetTypes();
                Types.AddRange(types);
                foreach (Type type in types.Where(t => t.IsSubclassOf(typeof(Script)) && !t.IsAbstract))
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
                case "console":
                    RunConsole(rest);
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

        // the stand-in for ScriptHookVDotNet's console: runs Class.Method(args), the args int literals or Class.CONSTANT
        static void RunConsole(string call)
        {
            try
            {
                // Only one Class.Method(...) call per line is understood here, with its overload
                // picked by the argument types produced, whereas the ScriptHookVDotNet console
                // compiles whatever C# code is typed into it.
                Match m = Regex.Match(call, @"^(\w+)\.(\w+)\((.*)\)$");
                if (!m.Success)
                {
                    throw new ArgumentException("expected Class.Method(args)");
                }

                object[] args = m.Groups[3].Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(Argument).ToArray();
                MethodInfo method = FindClass(m.Groups[1].Value).GetMethod(m.Groups[2].Value, BindingFlags.Public | BindingFlags.Static, null, args.Select(x => x.GetType()).ToArray(), null);
                if (method == null)
                {
                    throw new MissingMethodException("no public static " + m.Groups[1].Value + "." + m.Groups[2].Value + " takes (" + string.Join(", ", args.Select(x => x.GetType().Name)) + ")");
                }

                object result = method.Invoke(null, args);
                if (method.ReturnType != typeof(void))
                {
                    Print("[console] " + result);
                }
            }
            catch (Exception e)
            {
                Print("[console] error: " + (e.InnerException ?? e).Message);
            }
        }

        static object Argument(string text)
        {
            text = text.Trim();
            int value;
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            {
                return value;
            }

            Match m = Regex.Match(text, @"^(\w+)\.(\w+)$");
            FieldInfo field = m.Success ? FindClass(m.Groups[1].Value).GetField(m.Groups[2].Value, BindingFlags.Public | BindingFlags.Static) : null;
            if (field == null || !field.IsLiteral)
            {
                throw new ArgumentException("not an int or a public constant: " + text);
            }

            return field.GetValue(null);
        }

        static Type FindClass(string name)
        {
            Type type = Types.FirstOrDefault(t => t.Name == name && t.IsPublic);
            if (type == null)
            {
                throw new TypeLoadException("no public class " + name);
            }

            return type;
        }
    }
}
