using System;

namespace _valmeTia.SubStructureModulu.Integration
{
    /// <summary>The fixed project id under which the "Faz 1" excavation feature lines and surfaces are tagged.</summary>
    public static class ExcavationFormationGenerationIdentity
    {
        public static readonly Guid Phase1ProjectId = new Guid("1e1f0a5e-0001-4c0d-9a3e-5ab5e0c0f001");
    }
}
