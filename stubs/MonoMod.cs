// Stand-in for MonoMod's IL hooks. ILHook reads the target method's IL with Mono.Cecil from its
// module's file and runs the manipulator on it, so the plug-in's IL rules rewrite real IL and their
// throws surface in the constructor as with the real hook. It does not detour the live method:
// that is the host's work.
using System;
using System.Reflection;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;

namespace MonoMod.Cil
{
    public class ILContext
    {
        public delegate void Manipulator(ILContext il);
        public ILContext(MethodDefinition method) { Method = method; }
        public MethodDefinition Method { get; }
    }

    public class ILLabel
    {
        public Instruction Target { get; set; }
    }
}

namespace MonoMod.RuntimeDetour
{
    public class ILHook : IDisposable
    {
        private ModuleDefinition module;

        public ILHook(MethodBase from, ILContext.Manipulator manipulator)
        {
            module = ModuleDefinition.ReadModule(from.Module.FullyQualifiedName);
            try { manipulator(new ILContext((MethodDefinition)module.LookupToken(from.MetadataToken))); }
            catch { Dispose(); throw; }
        }

        /// <summary>
        /// Releases the module read for the manipulator, and with it the open file.
        /// </summary>
        public void Dispose()
        {
            module?.Dispose();
            module = null;
        }
    }
}
