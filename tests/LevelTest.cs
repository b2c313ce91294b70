using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

// The plugin's and the engine's statics are global: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JellyInteractMod.Tests
{
    /// <summary>Starts the host's level in a fresh game folder and captures what is printed.</summary>
    public abstract class LevelTest : IDisposable
    {
        private readonly TextWriter _console = Console.Out;
        private readonly string _cwd = Directory.GetCurrentDirectory();
        private readonly StringWriter _log = new StringWriter();
        protected readonly string Dir = Directory.CreateTempSubdirectory("jelly").FullName;
        protected string ConfigPath => Path.Combine(Dir, "BepInEx", "config", Plugin.Guid + ".cfg");
        protected string Log => _log.ToString();

        protected LevelTest()
        {
            Directory.SetCurrentDirectory(Dir);
            Console.SetOut(_log);
        }

        /// <summary>Writes these settings file lines (if any), then loads the plugin and the level as the host does.</summary>
        protected void Start(params string[] settings)
        {
            if (settings.Length > 0)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
                File.WriteAllLines(ConfigPath, settings);
            }
            Host.Start();
        }

        /// <summary>Runs host commands and returns what they printed.</summary>
        protected string Run(params string[] commands)
        {
            int from = _log.GetStringBuilder().Length;
            Host.Run(commands);
            return Log.Substring(from);
        }

        /// <summary>One object's line of the `poses` command.</summary>
        protected (bool anim, Vector3 min, Vector3 max, string colliders) Pose(string name)
        {
            var line = Run("poses").Split('\n').First(l => l.StartsWith(name + " anim="));
            var m = Regex.Match(line, @"anim=(\w+) min=\((.*?)\) max=\((.*?)\) colliders=(.*)$");
            return (m.Groups[1].Value == "yes", V(m.Groups[2].Value), V(m.Groups[3].Value), m.Groups[4].Value.Trim());
        }

        private static Vector3 V(string s)
        {
            var p = s.Split(", ").Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
            return new Vector3(p[0], p[1], p[2]);
        }

        protected static GameObject Level(string name) => Host.Level.First(g => g.name == name);

        public void Dispose()
        {
            Engine.Reset();
            LocalizedText.CURRENT_LANGUAGE = LocalizedText.Language.English;
            Console.SetOut(_console);
            Directory.SetCurrentDirectory(_cwd);
            Directory.Delete(Dir, true);
        }
    }
}
