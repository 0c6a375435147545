// The host's part, as the BepInEx loader and Unity would do it: creates the plug-in, sends Awake,
// loads each assembly named on the command line as the game would, sends Update, then OnDestroy.
// What it prints is the plug-in's log.
using System.IO;
using System.Reflection;
using SkinCloneCompatibility;

var plugin = new Plugin();
Send("Awake");
foreach (var path in args) Assembly.LoadFrom(Path.GetFullPath(path));
Send("Update");
Send("OnDestroy");

// Unity's messages are private methods, found by name.
void Send(string message) => typeof(Plugin).GetMethod(message, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);
