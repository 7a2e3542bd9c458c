using System;
using System.IO;
using System.Text;
using BepInEx;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Loads the plugins once per test process as the host does: 001's Plugin, then 002's where this
/// test project has it. Harmony patches last for the process, so every test shares them.
/// </summary>
public sealed class PluginsFixture
{
    private static readonly StringBuilder Logged = new();

    public PluginsFixture()
    {
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "protogen-tests", Guid.NewGuid().ToString());
        Console.SetOut(new Tee(Console.Out));
        var manager = new GameObject("BepInEx_Manager");
        manager.AddComponent(typeof(CompanyIssuedProtogen.Plugin));
        var command = Type.GetType("UpdatedprotogenCommand.Plugin, UpdatedprotogenCommand");
        if (command != null)
        {
            manager.AddComponent(command);
        }
    }

    /// <summary>
    /// Everything written to the console since the plugins loaded.
    /// </summary>
    public static string Log => Logged.ToString();

    private sealed class Tee : StringWriter
    {
        private readonly TextWriter console;

        public Tee(TextWriter console)
        {
            this.console = console;
        }

        public override void Write(char value)
        {
            Logged.Append(value);
            console.Write(value);
        }

        public override void Write(string value)
        {
            Logged.Append(value);
            console.Write(value);
        }
    }
}

[CollectionDefinition("Plugins")]
public sealed class PluginsCollection : ICollectionFixture<PluginsFixture>
{
}
