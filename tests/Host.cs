using System;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using System.Security.Cryptography;
using Mono.Cecil;
using Mono.Cecil.Cil;
using RoR2;
using Xunit;
using MethodAttributes = Mono.Cecil.MethodAttributes;
using TypeAttributes = Mono.Cecil.TypeAttributes;

// The plug-in logs to standard output and keeps a static instance, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SkinCloneCompatibility.Tests;

/// <summary>
/// Does the host's part for the tests, as example/ does, and makes their inputs.
/// </summary>
internal static class Host
{
    public static void Send(Plugin plugin, string message)
        => typeof(Plugin).GetMethod(message, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);

    /// <summary>
    /// Loads a new copy of a test input's DLL, so each test sees a load of its own.
    /// </summary>
    public static Assembly Load(string name) => new AssemblyLoadContext(null, true).LoadFromAssemblyPath(Path(name));
    public static string Path(string name) => System.IO.Path.Combine(AppContext.BaseDirectory, name + ".dll");
    public static string Sha256(string name) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path(name))));

    /// <summary>
    /// Returns what the plug-in logged while run ran.
    /// </summary>
    public static string Capture(Action run)
    {
        var log = new StringWriter();
        var standard = Console.Out;
        Console.SetOut(log);
        try { run(); } finally { Console.SetOut(standard); }
        return log.ToString();
    }

    public static SkinDef Skin(string name, string token = "TOKEN", int index = 1, params SkinDef[] bases)
        => new SkinDef { name = name, nameToken = token, skinIndex = (SkinIndex)index, baseSkins = bases };

    /// <summary>
    /// A static parameterless void method in a new module, with locals of the given types.
    /// </summary>
    public static MethodDefinition Method(params Type[] locals)
    {
        var module = ModuleDefinition.CreateModule("Converter", ModuleKind.Dll);
        var type = new TypeDefinition("R2API", "Skins", TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed, module.TypeSystem.Object);
        var method = new MethodDefinition("OnMainMenuInitialized", MethodAttributes.Private | MethodAttributes.Static, module.TypeSystem.Void);
        module.Types.Add(type);
        type.Methods.Add(method);
        foreach (var local in locals) method.Body.Variables.Add(new VariableDefinition(module.ImportReference(local)));
        return method;
    }

    public static FieldReference Field<T>(MethodDefinition method, string name) => method.Module.ImportReference(typeof(T).GetField(name));
    public static MethodReference Helper(MethodDefinition method, string name) => method.Module.ImportReference(typeof(Plugin).GetMethod(name));
    public static Instruction Load(MethodDefinition method, int local) => Instruction.Create(OpCodes.Ldloc, method.Body.Variables[local]);
}
