/*
 * Finds the game folder next to or one level above this executable, copies ONI.dll and a font file
 * into it, then rewrites Assembly-CSharp.dll and Assembly-CSharp-firstpass.dll in place with
 * Mono.Cecil. When oniImport.txt sits beside the executable, string literals in both assemblies
 * are replaced by matching entries from it. PatchAssemblyCSharp then edits the main assembly, and
 * Firstpass makes three font-related methods set a font from LoadFont before they run. Both
 * assemblies are loaded first and written back only after every edit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Mono.Cecil;
using Mono.Cecil.Cil;

using ONI;

using MethodAttributes = Mono.Cecil.MethodAttributes;

namespace ONIStandaloneInjection
{
    internal class InjectionAssemblyCSharp
    {
        public void Injection()
        {
            // Searched in order, and the first folder holding OxygenNotIncluded.exe wins.
            List<string> searchPaths = new List<string>();
            searchPaths.Add(@".\");
            searchPaths.Add(@"..\");

            string appPath = AppDomain.CurrentDomain.BaseDirectory;

            string oniPath = null;
            foreach (var path in searchPaths)
            {
                if (File.Exists(Path.Combine(appPath, path, @"OxygenNotIncluded.exe")))
                {
                    oniPath = Path.Combine(appPath, path);
                    break;
                }
            }
            if (oniPath == null)
            {
                Console.WriteLine("错误.找不到ONI");
                return;
            }

            string managedPath = Path.Combine(oniPath, @"OxygenNotIncluded_Data\Managed\");
            string filePath = Path.Combine(appPath, @"oniImport.txt");

            // The copy sources are relative paths, so they resolve against the starting working
            // directory and must stay ahead of the SetCurrentDirectory call below.
            File.Copy(@"ONI.dll", Path.Combine(managedPath, @"ONI.dll"), true);

            File.Copy(@"font", Path.Combine(oniPath, @"OxygenNotIncluded_Data\StreamingAssets\", "font"), true);

            // Cecil's default resolver also searches the current directory, so references between
            // the game assemblies can resolve from Managed.
            Directory.SetCurrentDirectory(managedPath);

            string assemblyCSharpPath = Path.Combine(managedPath, @"Assembly-CSharp.dll");
            string assemblyCSharpFirstpassPath = Path.Combine(managedPath, @"Assembly-CSharp-firstpass.dll");

            AssemblyDefinition assemblyCSharp = AssemblyDefinition.ReadAssembly(assemblyCSharpPath);
            AssemblyDefinition assemblyCSharpFirstpass = AssemblyDefinition.ReadAssembly(assemblyCSharpFirstpassPath);

            if (File.Exists(filePath))
            {
                KeyValueRead keyValueRead = new KeyValueRead(filePath);
                keyValueRead.Reload(null, true);

                // Each call gets a fresh occurrence counter, so literals in one assembly never
                // shift the numbering in the other.
                ImportText(assemblyCSharpFirstpass, keyValueRead);
                ImportText(assemblyCSharp, keyValueRead);
            }

            PatchAssemblyCSharp patchAssemblyCSharp = new PatchAssemblyCSharp();
            patchAssemblyCSharp.Patch(assemblyCSharp, assemblyCSharpFirstpass);
            Firstpass(assemblyCSharpFirstpass);

            assemblyCSharp.Write(assemblyCSharpPath);
            assemblyCSharpFirstpass.Write(assemblyCSharpFirstpassPath);
        }

        private void ImportText(AssemblyDefinition assembly, KeyValueRead kv)
        {
            // Counts how often each type, method and literal key has been seen, so repeated
            // literals get distinct suffixes.
            Dictionary<string, int> numdict = new Dictionary<string, int>();

            foreach (TypeDefinition item in assembly.MainModule.Types)
            {
                ImportText(kv, item, numdict);
            }
        }

        private static void ImportText(KeyValueRead kv, TypeDefinition typeItem, Dictionary<string, int> numdict)
        {
            foreach (TypeDefinition nestedType in typeItem.NestedTypes)
            {
                ImportText(kv, nestedType, numdict);
            }

            foreach (MethodDefinition method in typeItem.Methods)
            {
                if (method.Body != null)
                {
                    foreach (Instruction instruction in method.Body.Instructions)
                    {
                        if (instruction.OpCode == OpCodes.Ldstr)
                        {
                            // For literal "Hi" in method C of type B in namespace A, the key is
                            // A.B.C<.>Hi. Its first occurrence looks up A.B.C<.>Hi_0 and the next
                            // looks up A.B.C<.>Hi_1.
                            string key = string.Format("{0}.{1}.{2}<.>{3}", typeItem.Namespace, typeItem.Name, method.Name, instruction.Operand as string);

                            if (!numdict.ContainsKey(key))
                            {
                                numdict.Add(key, 0);
                            }
                            int num = numdict[key]++;

                            key = string.Format("{0}_{1}", key, num);

                            // Literals without an entry stay unchanged, but the counter has
                            // already advanced, so the numbering does not depend on which entries
                            // exist.
                            if (kv.Kv.ContainsKey(key))
                            {
                                instruction.Operand = kv.Kv[key];
                            }
                        }
                    }
                }
            }
        }

        private void Firstpass(AssemblyDefinition assembly)
        {
            MethodReference loadMethod = assembly.MainModule.Import(typeof(OniTanslateCore).GetMethod("LoadFont", Type.EmptyTypes));
            // First throws if TMP_Text or its m_fontAsset field is missing, which stops the run
            // before any assembly is written.
            FieldDefinition fontAsset = assembly.MainModule.Types.Where(w => w.Name == "TMP_Text").First().Fields.Where(f => f.Name == "m_fontAsset").First();

            HashSet<string> addSetmFontAsset = new HashSet<string>() { "LoadFontAsset", "SetArraySizes", "GenerateTextMesh" };
            // Only top-level types of the module are searched, and any method with one of these
            // names is patched.
            foreach (MethodDefinition method in assembly.MainModule.Types.SelectMany(s => s.Methods).Where(w => addSetmFontAsset.Contains(w.Name)))
            {
                ILProcessor processor = method.Body.GetILProcessor();

                if (processor.Body.Instructions.Count > 5)
                {
                    // The inserted sequence places the LoadFont call at index 1, so finding it
                    // there means an earlier run already patched this method.
                    Instruction instr = processor.Body.Instructions[1];
                    if (instr.OpCode == OpCodes.Call &&
                        (instr.Operand as MemberReference).FullName == loadMethod.FullName)
                    {
                        continue;
                    }

                    instr = processor.Body.Instructions[0];
                    // Each insert goes before the original first instruction, which puts
                    // this.m_fontAsset = LoadFont() at the very start of the body.
                    processor.InsertBefore(instr, processor.Create(OpCodes.Ldarg_0));
                    processor.InsertBefore(instr, processor.Create(OpCodes.Call, loadMethod));
                    processor.InsertBefore(instr, processor.Create(OpCodes.Stfld, fontAsset));
                }
            }
        }
    }
}
