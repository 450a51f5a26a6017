/*
 * Registry access pinned to the 64-bit view through RegistryBase.
 */
using NordaDex.Common.Utilities;
using NordaDex.Core.Registry;
using Microsoft.Win32;

namespace NordaDex.Common.Registry
{
    public class Registry64 : RegistryBase
    {
        protected override RegistryView RegView { get { return RegistryView.Registry64; } }
    }
}
