/*
 * Finds one fixed sequence in a static, parameterless converter and splices two helper calls into
 * it. The sequence clones a skin from a body controller's skins array into a new ordered array. It
 * then seeds the clone's first base skin with a fallback and finally assigns the ordered array to
 * a different controller's skins field. FindPlan proves each step by matching exact instruction
 * shapes, checks their order, and checks that nothing reassigns the locals or branches in between;
 * any mismatch throws InvalidOperationException. Rewrite uses the resulting Plan to turn the
 * base-skin store into a capture call and to insert a finalize call just before publication.
 */
using System;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
namespace SkinCloneCompatibility{public static class DisplayBasePatchRules1414{public sealed class Plan{public Instruction Store,PublishStart;public VariableDefinition Body,Display,Ordered,SourceIndex,Clone,Fallback;}const string Skin="RoR2.SkinDef",Controller="RoR2.ModelSkinController";
 /// <summary>
 /// Resolves the local an instruction loads, or with store set the local it stores, covering the
 /// long, short and 0 to 3 forms; any other opcode, a null instruction or an index past the
 /// variable list gives null, so callers can compare results directly.
 /// </summary>
 static VariableDefinition Local(MethodDefinition method,Instruction i,bool store=false){if(i==null)return null;var c=i.OpCode.Code;if(!store&&(c==Code.Ldloc||c==Code.Ldloc_S))return i.Operand as VariableDefinition;if(store&&(c==Code.Stloc||c==Code.Stloc_S))return i.Operand as VariableDefinition;int n=store?(c==Code.Stloc_0?0:c==Code.Stloc_1?1:c==Code.Stloc_2?2:c==Code.Stloc_3?3:-1):(c==Code.Ldloc_0?0:c==Code.Ldloc_1?1:c==Code.Ldloc_2?2:c==Code.Ldloc_3?3:-1);return n<0||n>=method.Body.Variables.Count?null:method.Body.Variables[n];}
 static bool Field(Instruction i,string name)=>i!=null&&i.OpCode==OpCodes.Ldfld&&(i.Operand as FieldReference)?.FullName==name;
 static bool Typed(VariableDefinition v,string type)=>v!=null&&v.VariableType.FullName==type;
 static bool Loads(MethodDefinition m,Instruction i,VariableDefinition v)=>v!=null&&Local(m,i)==v;
 /// <summary>
 /// True when any instruction jumps to target directly, through a switch table, or through a
 /// MonoMod ILLabel; code inserted before such a target would be skipped by that jump.
 /// </summary>
 static bool BranchesTo(MethodDefinition m,Instruction target)=>m.Body.Instructions.Any(i=>i.Operand==target||(i.Operand is Instruction[] a&&a.Contains(target))||(i.Operand is ILLabel l&&l.Target==target)||(i.Operand is ILLabel[] ls&&ls.Any(x=>x.Target==target)));
 public static Plan FindPlan(MethodDefinition method){
  // Only a static void method with no parameters and no exception handlers is accepted, which
  // keeps the linear instruction-shape checks below meaningful.
  if(!method.HasBody||method.Parameters.Count!=0||method.ReturnType.FullName!="System.Void"||method.HasThis||method.Body.HasExceptionHandlers)throw new InvalidOperationException("Unexpected 1.4.14 converter signature/control flow");
  // Matches clone.baseSkins[0] = fallback read backwards from the stelem.ref: the value load is
  // one back, the constant 0 two back and the baseSkins field load three back.
  var stores=method.Body.Instructions.Where(i=>i.OpCode==OpCodes.Stelem_Ref&&i.Previous?.Previous?.OpCode==OpCodes.Ldc_I4_0&&Field(i.Previous.Previous.Previous,"RoR2.SkinDef[] RoR2.SkinDef::baseSkins")).ToArray();if(stores.Length!=1)throw new InvalidOperationException("Expected one 1.4.14 base inheritance store");
  // Four back from the store is the load of the array's owning skin, one back is the stored value;
  // both must be distinct SkinDef locals.
  var store=stores[0];var clone=Local(method,store.Previous.Previous.Previous.Previous);var fallback=Local(method,store.Previous);
  if(!Typed(clone,Skin)||!Typed(fallback,Skin)||clone==fallback)throw new InvalidOperationException("Unexpected clone/fallback producer");
  // Matches clone = Object.Instantiate<SkinDef>(body.skins[index]): stloc, call, ldelem.ref, index
  // load, skins field load, so the controller load sits five back.
  var sources=method.Body.Instructions.Where(i=>Local(method,i,true)==clone&&i.Previous?.OpCode==OpCodes.Call&&i.Previous.Operand is GenericInstanceMethod g&&g.DeclaringType.FullName=="UnityEngine.Object"&&g.Name=="Instantiate"&&g.GenericArguments.Count==1&&g.GenericArguments[0].FullName==Skin&&i.Previous.Previous?.OpCode==OpCodes.Ldelem_Ref&&Field(i.Previous.Previous.Previous?.Previous,"RoR2.SkinDef[] RoR2.ModelSkinController::skins")).ToArray();if(sources.Length!=1)throw new InvalidOperationException("Cannot prove clone source");
  var source=sources[0];var index=Local(method,source.Previous.Previous.Previous);var body=Local(method,source.Previous.Previous.Previous.Previous.Previous);
  if(!Typed(body,Controller)||!Typed(index,"System.Int32"))throw new InvalidOperationException("Cannot prove body/index types");
  // Matches ordered[index] = clone, which puts each clone at the same position its source had.
  var destinations=method.Body.Instructions.Where(i=>i.OpCode==OpCodes.Stelem_Ref&&Loads(method,i.Previous,clone)&&Loads(method,i.Previous.Previous,index)&&Typed(Local(method,i.Previous.Previous.Previous),"RoR2.SkinDef[]")).ToArray();if(destinations.Length!=1)throw new InvalidOperationException("Cannot prove ordered clone slot");
  var destination=destinations[0];var ordered=Local(method,destination.Previous.Previous.Previous);
  // Requires ordered = new SkinDef[body.skins.Length], so ordered has one slot per source skin and
  // the shared index stays in range.
  var allocations=method.Body.Instructions.Where(i=>Local(method,i,true)==ordered&&i.Previous?.OpCode==OpCodes.Newarr&&i.Previous.Operand is TypeReference t&&t.FullName==Skin&&i.Previous.Previous?.OpCode==OpCodes.Conv_I4&&i.Previous.Previous.Previous?.OpCode==OpCodes.Ldlen&&Field(i.Previous.Previous.Previous.Previous,"RoR2.SkinDef[] RoR2.ModelSkinController::skins")&&Loads(method,i.Previous.Previous.Previous.Previous.Previous,body)).ToArray();if(allocations.Length!=1)throw new InvalidOperationException("Cannot prove ordered array allocation");
  // The single display.skins = ordered assignment; its controller load becomes PublishStart.
  var publish=method.Body.Instructions.Where(i=>i.OpCode==OpCodes.Stfld&&i.Operand is FieldReference f&&f.FullName=="RoR2.SkinDef[] RoR2.ModelSkinController::skins"&&Loads(method,i.Previous,ordered)&&Typed(Local(method,i.Previous.Previous),Controller)).ToArray();if(publish.Length!=1)throw new InvalidOperationException("Cannot prove final display publication");
  var target=publish[0];var display=Local(method,target.Previous.Previous);if(display==body)throw new InvalidOperationException("Refusing to publish to body controller");
  // Required order is allocation, cloning, base store, slot store, publication.
  var list=method.Body.Instructions;if(list.IndexOf(allocations[0])>=list.IndexOf(source)||list.IndexOf(source)>=list.IndexOf(store)||list.IndexOf(store)>=list.IndexOf(destination)||list.IndexOf(destination)>=list.IndexOf(target))throw new InvalidOperationException("Unexpected conversion data-flow order");
  // A store to body or ordered between allocation and publication, or to index or clone between
  // cloning and the slot store, would make the values loaded later differ from those proven above.
  foreach(var i in list){var n=list.IndexOf(i);var v=Local(method,i,true);if(n>list.IndexOf(allocations[0])&&n<list.IndexOf(target)&&(v==body||v==ordered))throw new InvalidOperationException("Conversion context reassigned before publication");if(n>list.IndexOf(source)&&n<list.IndexOf(destination)&&(v==index||v==clone))throw new InvalidOperationException("Clone/index reassigned before publication");}
  // The inserted loads go before the store and before PublishStart, so a jump landing on these
  // instructions would bypass them and leave the stack unbalanced.
  if(BranchesTo(method,store)||BranchesTo(method,target.Previous.Previous)||BranchesTo(method,target.Previous)||BranchesTo(method,target))throw new InvalidOperationException("Unexpected branch into capture/publication sequence");
  return new Plan{Store=store,PublishStart=target.Previous.Previous,Body=body,Display=display,Ordered=ordered,SourceIndex=index,Clone=clone,Fallback=fallback};}
 public static void Rewrite(MethodDefinition method,MethodReference capture,MethodReference finalize){var p=FindPlan(method);
  // Capture must take the three values already on the stack at the store, then body, ordered,
  // index and clone; finalize takes body and ordered.
  if(!HasSignature(capture,"RoR2.SkinDef[]","System.Int32",Skin,Controller,"RoR2.SkinDef[]","System.Int32",Skin)||!HasSignature(finalize,Controller,"RoR2.SkinDef[]"))throw new InvalidOperationException("Unexpected color helper signature");
  // On top of clone.baseSkins, 0 and fallback, this pushes body, ordered, index and clone, giving
  // capture's seven arguments in order.
  var il=method.Body.GetILProcessor();foreach(var v in new[]{p.Body,p.Ordered,p.SourceIndex,p.Clone})il.InsertBefore(p.Store,Instruction.Create(OpCodes.Ldloc,v));
  // Changing the store in place keeps any references to that instruction valid; the original
  // baseSkins[0] assignment no longer happens in this method.
  p.Store.OpCode=OpCodes.Call;p.Store.Operand=capture;foreach(var v in new[]{p.Body,p.Ordered})il.InsertBefore(p.PublishStart,Instruction.Create(OpCodes.Ldloc,v));
  // Each insert lands directly before PublishStart, so the order is body, ordered, then the
  // finalize call, all before display.skins is assigned. Seven values are live at the capture
  // call, hence the stack size of at least seven.
  il.InsertBefore(p.PublishStart,Instruction.Create(OpCodes.Call,finalize));method.Body.MaxStackSize=Math.Max(method.Body.MaxStackSize,7);}
 /// <summary>
 /// Requires a static void method whose parameter type names equal types exactly and in order.
 /// </summary>
 internal static bool HasSignature(MethodReference m,params string[] types)=>m!=null&&!m.HasThis&&m.ReturnType.FullName=="System.Void"&&m.Parameters.Select(p=>p.ParameterType.FullName).SequenceEqual(types);}}
