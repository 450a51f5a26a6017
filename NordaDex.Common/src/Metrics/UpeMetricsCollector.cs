/*
 * Metrics collector whose initial state comes from the same current-user registry value the Arena
 * collector uses. Enable and Disable change only the in-memory flag and send no event. A missing
 * or unparseable value leaves it disabled.
 */
using NordaDex.Core.Ioc;
using NordaDex.Core.Registry;
using Microsoft.Win32;

namespace NordaDex.Common.Metrics
{
    public class UpeMetricsCollector : MetricsCollectorBase
    {
        private readonly IRegistry registry;
        public UpeMetricsCollector([PreferredParameterAttribute("x86")] IRegistry registry) : base("NordaDex", "<UPE_METRICS_ID>", "Upe")
        {
            this.registry = registry;
            Initialize();
        }

        public override void Disable()
        {
            IsEnable = false;
        }

        public override void Enable()
        {
            IsEnable = true;
        }

        private void Initialize()
        {
            if (registry.Read(RegistryHive.CurrentUser, Constants.NORDADEX_REGISTRY_ROOT, REGISTRY_KEY, out bool isEnable))
            {
                IsEnable = isEnable;
                return;
            }

            IsEnable = false;
        }
    }
}
