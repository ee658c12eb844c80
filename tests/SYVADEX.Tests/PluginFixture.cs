using System;
using System.IO;
using System.Text;
using BepInEx;
using SYVADEX;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SYVADEX.Tests
{
    /// <summary>
    /// The plug-in as the Host loads it, once per test run: the config folder, the manager object with
    /// UiPlugin (Awake binds, registers and patches), then the game's scene and a few frames. Harmony
    /// patches and the plug-in's statics are per process, so every test that uses it is in one collection.
    /// </summary>
    public sealed class PluginFixture
    {
        readonly StringBuilder _log = new StringBuilder();

        public PluginFixture()
        {
            ConfigFolder = Path.Combine(Path.GetTempPath(), "syvadex-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(ConfigFolder);
            Paths.ConfigPath = ConfigFolder;
            Console.SetOut(new Tee(Console.Out, _log));
            Plugin = new GameObject("BepInEx_Manager").AddComponent<UiPlugin>();
            Hud = GameScene.Load();
            EngineLoop.RunFrames(3);
        }

        public string ConfigFolder { get; }
        public UiPlugin Plugin { get; }
        public HUDManager Hud { get; }
        public string ConfigText => File.ReadAllText(Path.Combine(ConfigFolder, UiPlugin.Guid + ".cfg"));

        /// <summary>What the plug-in logged since the run began.</summary>
        public string Log { get { lock (_log) return _log.ToString(); } }

        /// <summary>Runs frames, then returns only what was logged meanwhile.</summary>
        public string LogDuring(Action action)
        {
            int start;
            lock (_log) start = _log.Length;
            action();
            lock (_log) return _log.ToString(start, _log.Length - start);
        }

        sealed class Tee : TextWriter
        {
            readonly TextWriter _inner;
            readonly StringBuilder _copy;
            public Tee(TextWriter inner, StringBuilder copy) { _inner = inner; _copy = copy; }
            public override Encoding Encoding => _inner.Encoding;
            public override void Write(char value) { lock (_copy) _copy.Append(value); _inner.Write(value); }
            public override void Write(string value) { lock (_copy) _copy.Append(value); _inner.Write(value); }
            public override void WriteLine(string value) { lock (_copy) _copy.AppendLine(value); _inner.WriteLine(value); }
        }
    }

    [CollectionDefinition("Plugin")]
    public sealed class PluginCollection : ICollectionFixture<PluginFixture> { }
}
