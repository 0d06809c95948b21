// Stand-in for Grasshopper, written for Norroria (not McNeel's code).
// Grasshopper.Instances.ComponentServer: records the category icons and symbol names a plug-in's
// GH_AssemblyPriority registers, in dictionaries a caller can read.
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;

namespace Grasshopper
{
    public static class Instances
    {
        public static GH_ComponentServer ComponentServer { get; } = new GH_ComponentServer();
    }
}

namespace Grasshopper.Kernel
{
    public class GH_ComponentServer
    {
        private readonly Dictionary<string, Bitmap> _icons = new Dictionary<string, Bitmap>();
        private readonly Dictionary<string, char> _symbols = new Dictionary<string, char>();

        /// <summary>Category name → icon, as registered by AddCategoryIcon (the first one wins, as in Grasshopper).</summary>
        public IReadOnlyDictionary<string, Bitmap> CategoryIcons => _icons;
        /// <summary>Category name → symbol, as registered by AddCategorySymbolName.</summary>
        public IReadOnlyDictionary<string, char> CategorySymbolNames => _symbols;

        public void AddCategoryIcon(string fullCategoryName, Bitmap icon)
        {
            if (fullCategoryName != null && icon != null && !_icons.ContainsKey(fullCategoryName))
                _icons[fullCategoryName] = icon;
        }

        public void AddCategorySymbolName(string fullCategoryName, char symbol)
        {
            if (fullCategoryName != null) _symbols[fullCategoryName] = symbol;
        }
    }
}
