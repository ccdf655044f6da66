/*
 * Edits CrewRationsEntry.Refresh so that its first read of Resource.Name reads the Id field of the
 * firstpass Resource type instead, but only when that read directly follows a call to
 * AmountInstance.get_amount. If any lookup fails, the method returns without changing anything.
 */
using System.Linq;

using Mono.Cecil;
using Mono.Cecil.Cil;

using ONI;

namespace ONIStandaloneInjection
{
    internal class PatchAssemblyCSharp
    {
        public void Patch(AssemblyDefinition assembly, AssemblyDefinition firstpass)
        {
            CrewRationsEntry(assembly, firstpass); // 船员口粮(食品)类型显示
        }

        private void CrewRationsEntry(AssemblyDefinition assembly, AssemblyDefinition firstpass)
        {
            var item = assembly.MainModule.Types.FirstOrDefault(w => w.Name == "CrewRationsEntry")?.Methods.FirstOrDefault(w => w.Name == "Refresh");
            if (item == null)
            {
                return;
            }
            ILProcessor processor = item.Body.GetILProcessor();

            var instructions = item.Body.Instructions;

            var result = instructions.Select((instruction, index) => new { instruction, index })
                .Where(w => w.instruction.Operand is MemberReference m && m.FullName == "System.String Resource::Name")
                .FirstOrDefault();

            // Only the first Name read is examined, and it must sit at index 2 or later.
            if (result == null || result.index <= 1)
            {
                return;
            }

            var previous = instructions[result.index - 1];

            if (!(previous.Operand is MethodReference method) || method.FullName != "Klei.AI.Amount Klei.AI.AmountInstance::get_amount()")
            {
                return;
            }
            var resourceType = firstpass.MainModule.Types.FirstOrDefault(w => w.Name == "Resource");
            if (resourceType == null)
            {
                return;
            }
            var id = resourceType.Fields.FirstOrDefault(f => f.Name == "Id");
            var fieldRef = assembly.MainModule.Import(id);
            // The new ldfld is inserted after the old one, and then the old one is removed, so the
            // replacement keeps the same position in the body.
            processor.InsertAfter(result.instruction, processor.Create(OpCodes.Ldfld, fieldRef));
            processor.Remove(result.instruction);
        }
    }
}
