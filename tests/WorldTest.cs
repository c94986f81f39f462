using System;
using System.IO;
using Example;
using UnityEngine;
using Xunit;

// Harmony's patches and the game's statics are process-wide: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Each test runs in the example's world with the plugin loaded, and reads what was printed.
    /// </summary>
    public abstract class WorldTest : IDisposable
    {
        protected static readonly int BedHash = "bed".GetStableHashCode();
        protected static readonly int PortalHash = "portal_wood".GetStableHashCode();
        private readonly TextWriter m_console = Console.Out;
        private readonly StringWriter m_output = new StringWriter();
        protected readonly World World;

        protected WorldTest()
        {
            Console.SetOut(m_output);
            World = World.Start();
        }

        protected string Output => m_output.ToString();

        protected int Count(string text)
        {
            return Output.Split(text).Length - 1;
        }

        public void Dispose()
        {
            foreach (UnityEngine.Object gameObject in Resources.FindObjectsOfTypeAll(typeof(GameObject)))
            {
                UnityEngine.Object.Destroy(gameObject);
            }
            Console.SetOut(m_console);
        }
    }
}
