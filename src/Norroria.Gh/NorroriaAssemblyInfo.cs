using System;
using Grasshopper;
using Grasshopper.Kernel;

namespace Norroria.Gh
{
    public class NorroriaAssemblyInfo : GH_AssemblyInfo
    {
        public override string Name => "Norroria";

        public override string Description =>
            "Parametric joinery cabinets — draw lines on the front elevation to build a cabinet (finger joints / sliding doors / clearances / dogbone relief, all linked)";

        public override Guid Id => new Guid("7C1B2E4A-9D3F-4A61-8B2C-5E0D1F6A9C01");

        public override string AuthorName => "Norroria";
    }

    public class NorroriaPriority : GH_AssemblyPriority
    {
        public override GH_LoadingInstruction PriorityLoad()
        {
            Instances.ComponentServer.AddCategoryIcon("Norroria", Icons.Tab);
            Instances.ComponentServer.AddCategorySymbolName("Norroria", 'C');
            return GH_LoadingInstruction.Proceed;
        }
    }
}
