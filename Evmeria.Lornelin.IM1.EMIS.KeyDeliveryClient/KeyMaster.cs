using System;
using System.IO;
using Evmeria.Lornelin.IM1.EMIS.Common;
using Evmeria.Lornelin.Service.CommonData;
using Evmeria.Lornelin.Service.Logging;

namespace Evmeria.Lornelin.IM1.EMIS.KeyDeliveryClient
{
    /// <summary>
    /// Bootstraps a practice's decryption key from the key delivery web service.
    /// </summary>
    public class KeyMaster
    {
        private readonly IConfiguration config;
        private readonly string name;

        public KeyMaster(IConfiguration config, string name)
        {
            this.config = config;
            this.name = name;
        }

        /// <summary>
        /// Asks the service at KeyMasterWebService for the practice's agreement GUID and private key,
        /// sets the GUID, writes the key where GpgPrivateKeyPath looks for it and stores the GUID
        /// in the source's configuration. Failures and a practice without a key are logged.
        /// </summary>
        public void CheckForNewKey(int sourceID)
        {
            try
            {
                IMKeyDeliveryService service = new IMKeyDeliveryService();
                service.Url = config.KeyMasterWebService;
                AgreementKey key = service.GetAgreementKey(config.PracticeCode);
                if (key == null || key.AgreementGUID == null)
                {
                    LogWriter.Log(string.Format("KeyMaster: the service holds no key for practice {0}", config.PracticeCode), name, EventLogEntryType.Error);
                    return;
                }
                config.AgreementGUID = key.AgreementGUID;
                File.WriteAllBytes(config.GpgPrivateKeyPath, key.PrivateKey);
                new CommonAccess().UpdateConfiguration("AGREEMENTGUID", key.AgreementGUID, sourceID);
                LogWriter.Log(string.Format("KeyMaster: key for agreement {0} written to {1}", key.AgreementGUID, config.GpgPrivateKeyPath), name, EventLogEntryType.Information);
            }
            catch (Exception ex)
            {
                LogWriter.Log(string.Format("KeyMaster: no key was delivered for practice {0}: {1}", config.PracticeCode, ex), name, EventLogEntryType.Error);
            }
        }
    }
}
