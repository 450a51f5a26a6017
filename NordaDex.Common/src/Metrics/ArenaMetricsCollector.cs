/*
 * Metrics collector whose on/off state is kept in the current user's registry and whose events all
 * carry one session identifier per instance. Enable and Disable store the new state and always
 * send an opt-in event with the new value, even when switching off.
 */
using NordaDex.Core.Ioc;
using NordaDex.Core.Registry;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace NordaDex.Common.Metrics
{
    public class ArenaMetricsCollector : MetricsCollectorBase
    {
        private readonly IRegistry registry;
        private readonly string appSessionId;
        public ArenaMetricsCollector([PreferredParameterAttribute("x86")] IRegistry registry) : base("NordaDex", "<ARENA_METRICS_ID>", "Arena")
        {
            this.registry = registry;
            // 32 hex digits without hyphens, fixed for the lifetime of this collector.
            appSessionId = Guid.NewGuid().ToString("N");
            Initialize();
        }

        public override void Disable()
        {
            IsEnable = false;
            registry.Write(RegistryHive.CurrentUser, Constants.NORDADEX_REGISTRY_ROOT, REGISTRY_KEY, IsEnable);
            CollectOptInMetrics(false);
        }

        public override void Enable()
        {
            IsEnable = true;
            registry.Write(RegistryHive.CurrentUser, Constants.NORDADEX_REGISTRY_ROOT, REGISTRY_KEY, IsEnable);
            CollectOptInMetrics(true);
        }

        protected override void OnCollect(IDictionary<string, string> metricsData)
        {
            // Adds to the caller's dictionary; an existing appSessionId key makes Add throw, which
            // the base class catches, and the event is not sent.
            metricsData.Add("appSessionId", appSessionId);
        }

        protected override void OnCollectSync(IDictionary<string, string> metricsData)
        {
            metricsData.Add("appSessionId", appSessionId);
        }
        private void Initialize()
        {
            // A missing or non-boolean stored value leaves metrics disabled.
            if (registry.Read(RegistryHive.CurrentUser, Constants.NORDADEX_REGISTRY_ROOT, REGISTRY_KEY, out bool isEnable))
            {
                IsEnable = isEnable;
                return;
            }

            IsEnable = false;
        }

        private void CollectOptInMetrics(bool optIn)
        {
            Dictionary<string, string> keyValues = new Dictionary<string, string>()
            {
                {"Value", optIn?"on":"off" }
            };

            // alwaysSend set to true makes the base class send this event even while disabled.
            Collect("Opt-in", keyValues, true);
        }
    }
}
