// Stand-in for RhinoCommon (Rhino 3D's SDK), written for Norroria from the plug-in's calls; not Rhino's code.
// Rhino.Runtime.CommonObject: the base of every geometry object; it carries IsValid.
namespace Rhino.Runtime
{
    public abstract class CommonObject
    {
        /// <summary>Structural validity; each geometry class overrides it.</summary>
        public virtual bool IsValid => true;
    }
}
