// Stand-in for Grasshopper, written for Norroria (not McNeel's code).
// The Grasshopper.Kernel enumerations the plug-in uses.
using System;

namespace Grasshopper.Kernel
{
    public enum GH_ParamAccess { item = 0, list = 1 }

    public enum GH_RuntimeMessageLevel { Remark = 1, Warning = 10, Error = 20 }

    [Flags]
    public enum GH_Exposure
    {
        hidden = -1, primary = 2
    }

    public enum GH_DataMapping { None = 0, Flatten = 1 }

    public enum GH_LoadingInstruction { Proceed = 0 }
}
