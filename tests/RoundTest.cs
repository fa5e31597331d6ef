using System;
using System.Collections.Generic;
using System.IO;
using EvilTim.Example;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

// The plugin's assets, settings and registry are static, and the stand-in world is one scene, so
// the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvilTim.Tests
{
    /// <summary>
    /// A round as the example's start plays it: the plugin loaded once per run as BepInEx loads it,
    /// with the default settings, then a fresh round for each test.
    /// </summary>
    public abstract class RoundTest : IDisposable
    {
        protected readonly Round Round;
        protected readonly List<string> Lines = new List<string>();

        static RoundTest()
        {
            string saved = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config", "EvilTim.cfg");
            if (File.Exists(saved)) File.Delete(saved);
            Round.LoadPlugin();
        }

        protected RoundTest()
        {
            UnityEngine.Random.InitState(1);
            Round = new Round(2, Lines.Add);
        }

        protected EvilTimAI Spawn(float x = 0f, float z = 0f) => (EvilTimAI)Round.Spawn(false, new Vector3(x, 0f, z));

        protected PlayerControllerB Local => Round.Players[0];

        /// <summary>
        /// Steps frames until the condition holds or the time runs out, and says which.
        /// </summary>
        protected bool WaitUntil(Func<bool> done, float seconds)
        {
            for (int i = 0; i < seconds * Round.FrameRate && !done(); i++) Round.Wait(1f / Round.FrameRate);
            return done();
        }

        protected static int Clip(string name) => Array.IndexOf(TimAssets.ClipNames, name);

        public void Dispose() => Round.Dispose();
    }
}
