/*
 * Keeps one presentation-settings entry per client-configuration string and hands out the stored
 * entry when the key is already known, so repeated lookups with the same key return the same
 * object. The current workstation and screen entries are plain settable references, and nothing
 * links them to that list. The legacy entry is simply the entry for a fixed key. ConfigOSP
 * is a plain holder for an Adressnummer, a password and a default flag.
 */
using System.Linq;
using ELVAZO.NetworkClient.Model.Enums;
using System.Collections.Generic;

namespace ELVAZO.NetworkClient.Model
{
    public class ConfigPresentationSpecific : ConfigBase
    {
        private static readonly IElvazoClientLog logger = ElvazoClientLogger.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public ConfigPresentationSpecific(string clientConfig)
        {
            this.ClientConfig = clientConfig;
        }
        public string ClientConfig { get; private set; }
    }

    public abstract class ConfigBaseSpecific : ConfigBase
    {
        /// <summary>
        /// Entries are added only through GetOrCreateWorkstationConfig, and none are removed. The
        /// array property returns a fresh copy on each read, so callers cannot change the list
        /// through it.
        /// </summary>
        private List<ConfigPresentationSpecific> workstationPresentationConfigurations = new List<ConfigPresentationSpecific>();
        public ConfigPresentationSpecific[] WorkstationPresentationConfigurations { get { return this.workstationPresentationConfigurations.ToArray(); } }

        public ConfigPresentationSpecific GetOrCreateWorkstationConfig(string clientConfig)
        {
            // Keys are compared with ordinal string equality, so "Legacy" and "legacy" produce two
            // separate entries.
            var workstationPresentationConfiguration = this.workstationPresentationConfigurations.FirstOrDefault(x => x.ClientConfig == clientConfig);
            if (workstationPresentationConfiguration == null)
            {
                workstationPresentationConfiguration = new ConfigPresentationSpecific(clientConfig);
                this.workstationPresentationConfigurations.Add(workstationPresentationConfiguration);
            }
            return workstationPresentationConfiguration;
        }

        public ConfigPresentationSpecific CurrentWorkstationPresentationConfiguration { get; set; }
        public ConfigPresentationSpecific CurrentScreenPresentationConfiguration { get; set; }

        protected ConfigBaseSpecific()
        {
        }

        /// <summary>
        /// Each read goes through GetOrCreateWorkstationConfig with the key "legacy". The first
        /// read adds that entry to the list, and later reads return the same instance.
        /// </summary>
        public ConfigPresentationSpecific LegacyPresentationConfiguration
        {
            get
            {
                return GetOrCreateWorkstationConfig("legacy");
            }
        }
    }

    public class ConfigOSP
    {
        public string Adressnummer { get; set; }
        public string Password { get; set; }
        public bool IsDefault { get; set; }
    }
}
