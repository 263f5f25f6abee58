// Does MelonLoader's and the game's part, and no more: loads the stand-in scene with a save folder
// under the working directory, creates the mod as the loader would, and runs its lifecycle.
// What it prints is the mod's log.
using System;
using System.IO;
using System.Reflection;
using MelonLoader;
using StandIn;
using UnityEngine;

var saveFolder = Path.Combine(Directory.GetCurrentDirectory(), "Saves", "Example", "SaveGame_1");
Directory.CreateDirectory(saveFolder);
var scene = StandInScene.Open(saveFolder, "Example Organisation", new DateTime(2026, 12, 1, 9, 30, 0));

var info = Assembly.Load("SupplyRun").GetCustomAttribute<MelonInfoAttribute>();
var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
mod.OnInitializeMelon();
mod.OnSceneWasLoaded(1, "Main");
for (int frame = 0; frame < 10; frame++)
{
    Time.time += 0.25f;
    Time.unscaledTime += 0.25f;
    mod.OnUpdate();
}
mod.OnDeinitializeMelon();
scene.Unload();
